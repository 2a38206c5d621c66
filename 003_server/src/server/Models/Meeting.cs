using System;
using System.Collections.Generic;

namespace DraneZa.Server;

/// <summary>
/// Represents an active meeting (body reported or emergency)
/// </summary>
public class Meeting
{
    public required string MeetingId { get; set; }
    public MeetingType Type { get; set; }
    public string? ReportedBodyId { get; set; }
    public required string CallerId { get; set; }
    public Position MeetingLocation { get; set; } = new();
    public DateTime StartTime { get; set; }
    public DateTime ArrivalDeadline { get; set; }
    public DateTime? DiscussionEndTime { get; set; }
    public DateTime VotingEndTime { get; set; }
    public HashSet<string> ArrivedPlayers { get; set; } = new();
    public Dictionary<string, string> Votes { get; set; } = new(); // voterId -> targetId (or SKIP)
    
    // Track vote change cooldown
    public DateTime? LastVoteChangeTime { get; set; }
}
