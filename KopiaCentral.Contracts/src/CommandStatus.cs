/*
 * Lifecycle states of a command, numbered explicitly from Pending at zero.
 */
namespace KopiaCentral.Contracts;

public enum CommandStatus
{
    Pending = 0,
    Running = 1,
    Succeeded = 2,
    Failed = 3,
    Cancelled = 4
}
