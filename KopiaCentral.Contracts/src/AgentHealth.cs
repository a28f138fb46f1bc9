/*
 * Health states for an agent, numbered explicitly from zero upward.
 */
namespace KopiaCentral.Contracts;

public enum AgentHealth
{
    Unknown = 0,
    Online = 1,
    Warning = 2,
    Error = 3,
    Offline = 4
}
