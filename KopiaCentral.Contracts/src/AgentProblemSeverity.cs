/*
 * Problem severities, numbered so that Error is zero and Info is two.
 */
namespace KopiaCentral.Contracts;

public enum AgentProblemSeverity
{
    Error = 0,
    Warning = 1,
    Info = 2
}
