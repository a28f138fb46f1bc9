using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace KopiaCentral.Contracts;

/// <summary>Server request when opening or refreshing the portal UI for API-reported preference.</summary>
public sealed class ClientStatusRequestPayload
{
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}
