namespace KopiaCentral.Contracts;

/// <summary>What the agent is running now and the commands waiting behind it.</summary>
public sealed class AgentActivityDto
{
    public AgentActivityKind? Kind { get; set; }

    public string? Text { get; set; }

    public List<string> Queue { get; set; } = [];
}
