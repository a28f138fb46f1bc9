namespace KopiaCentral.Agent;

/// <summary>Local web dashboard, section "LocalDashboard".</summary>
public sealed class LocalDashboardOptions
{
    public const string SectionName = "LocalDashboard";

    public bool Enabled { get; set; }

    /// <summary>Listening URL, e.g. http://127.0.0.1:56720.</summary>
    public string? Url { get; set; }

    /// <summary>Required in the X-Dashboard-Password header of every /api/local request.</summary>
    public string? Password { get; set; }
}
