/*
 * Robot states with fixed values; StatusBadgeControl maps each to a caption and colour.
 */
namespace SolvaLio.Models
{
    public enum RobotState
    {
        Ready = 0,
        Validating = 1,
        Consulting = 2,
        Registering = 3,
        Moving = 4,
        Waiting = 5,
        Completed = 6,
        Error = 7,
        Interrupted = 8
    }
}
