/*
 * Declares the kinds of cheat violation and the status levels a player can be given.
 */
namespace DraneZa.Server
{
    public enum CheatViolationType
    {
        SpeedHack,
        Teleport,
        SustainedSpeedHack,
        ActionSpam,
        InvalidAction
    }

    public enum CheatStatus
    {
        Ok,
        Warn,
        Restrict,
        Kicked
    }
}
