/*
 * Declares an empty AntiCheat class and CheatViolation, recording a violation's type, description
 * and severity.
 */
using DraneZa.Shared;

namespace DraneZa.Server;

public class AntiCheat
{
}

public class CheatViolation
{
    public CheatViolationType Type { get; set; }
    public required string Description { get; set; }
    public int Severity { get; set; }
}
