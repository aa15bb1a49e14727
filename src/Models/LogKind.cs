/*
 * Log entry kinds, with explicit integer values from 0 to 4.
 */
namespace SolvaLio.Models
{
    public enum LogKind
    {
        System = 0,
        Info = 1,
        Success = 2,
        Warning = 3,
        Error = 4,
    }
}
