/*
 * Agent settings bound from the "Agent" section: hub address and enrollment token, identity,
 * heartbeat timing and state file; the defaults apply when keys are absent.
 */
namespace KopiaCentral.Agent;

public sealed class AgentOptions
{
    public const string SectionName = "Agent";

    public string HubUrl { get; set; } = "http://localhost:5062";
    public string EnrollmentToken { get; set; } = "dev-enroll-token";
    public string? DisplayName { get; set; }
    public Guid? AgentId { get; set; }
    public string? ApiKey { get; set; }
    public int HeartbeatSeconds { get; set; } = 30;

    /// <summary>False leaves only the command poll running.</summary>
    public bool EnableHeartbeat { get; set; } = true;
    public string StateFile { get; set; } = "";
}
