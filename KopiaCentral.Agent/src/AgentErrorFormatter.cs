/*
 * Turns an exception and its chain of inner exceptions into one readable Italian line, optionally
 * prefixed by a context. Each exception in the chain is described by type, case-insensitive
 * duplicates are dropped, and the rest are joined with arrows. Socket errors get hints for common
 * codes plus the endpoint pulled from the message, and generic HttpRequestException wrappers defer
 * to their cause.
 */
using System.Net.Http;
using System.Net.Sockets;

namespace KopiaCentral.Agent;

/// <summary>Messaggi leggibili in italiano per errori rete / HTTP sul Agent.</summary>
public static class AgentErrorFormatter
{
    public static string Format(Exception ex, string? context = null)
    {
        var detail = DescribeChain(ex);
        if (string.IsNullOrWhiteSpace(context))
            return detail;

        // With context "Heartbeat" and a refused socket, this gives "Heartbeat: Rete … —
        // connessione rifiutata (…)".
        return $"{context}: {detail}";
    }

    private static string DescribeChain(Exception ex)
    {
        var parts = new List<string>();
        var current = ex;
        // The dedup check matters because a generic HTTP wrapper is described by its inner
        // exception, and the next loop iteration produces that same text again.
        while (current is not null)
        {
            var part = DescribeSingle(current);
            if (!string.IsNullOrWhiteSpace(part)
                && !parts.Any(p => string.Equals(p, part, StringComparison.OrdinalIgnoreCase)))
            {
                parts.Add(part);
            }

            current = current.InnerException;
        }

        return parts.Count > 0
            ? string.Join(" → ", parts)
            : "Errore sconosciuto";
    }

    /// <summary>
    /// Arm order matters: the generic-HTTP arm must come before the plain HttpRequestException arm.
    /// InvalidOperationException gets no prefix because its message is shown as written.
    /// </summary>
    private static string DescribeSingle(Exception ex) => ex switch
    {
        HttpRequestException { InnerException: not null } hre when IsGenericHttpMessage(hre.Message)
            => DescribeSingle(hre.InnerException!),
        HttpRequestException hre => $"HTTP: {NormalizeMessage(hre.Message)}",
        SocketException se => DescribeSocket(se),
        IOException io => $"I/O: {NormalizeMessage(io.Message)}",
        UnauthorizedAccessException ua => $"Accesso negato: {NormalizeMessage(ua.Message)}",
        InvalidOperationException ioe => NormalizeMessage(ioe.Message),
        _ => NormalizeMessage(ex.Message)
    };

    private static string DescribeSocket(SocketException se)
    {
        // Codes without a hint map to null, so the fallback below is used.
        var code = se.SocketErrorCode switch
        {
            SocketError.ConnectionRefused => "connessione rifiutata (Hub spento, firewall o porta errata — es. :5062 invece di :80)",
            SocketError.TimedOut => "timeout (Hub non risponde in tempo)",
            SocketError.HostNotFound => "host non trovato (DNS o URL Hub errato)",
            SocketError.NetworkUnreachable => "rete non raggiungibile",
            SocketError.ConnectionReset => "connessione interrotta dal server",
            _ => null
        };

        var endpoint = ExtractEndpoint(se.Message);
        var sb = new System.Text.StringBuilder("Rete");
        if (!string.IsNullOrWhiteSpace(endpoint))
            sb.Append(' ').Append(endpoint);

        // The fallback order is the mapped hint, then the socket message, then the enum name and
        // numeric error code.
        if (!string.IsNullOrWhiteSpace(code))
            sb.Append(" — ").Append(code);
        else if (!string.IsNullOrWhiteSpace(se.Message))
            sb.Append(" — ").Append(NormalizeMessage(se.Message));
        else
            sb.Append(" — ").Append($"{se.SocketErrorCode} ({se.ErrorCode})");

        return sb.ToString();
    }

    private static bool IsGenericHttpMessage(string? message)
    {
        // A blank message counts as generic, so the inner exception is described instead.
        if (string.IsNullOrWhiteSpace(message))
            return true;

        return message.Contains("An error occurred while sending the request", StringComparison.OrdinalIgnoreCase)
             || message.Contains("Error while copying content", StringComparison.OrdinalIgnoreCase)
             || message.Contains("The response ended prematurely", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return "errore sconosciuto";

        // Every trailing dot is removed, e.g. " Connection refused. " becomes "Connection
        // refused".
        return message.Trim().TrimEnd('.');
    }

    private static string? ExtractEndpoint(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return null;

        var open = message.IndexOf('(');
        var close = open >= 0 ? message.IndexOf(')', open + 1) : -1;
        if (open >= 0 && close > open)
        {
            var inside = message[(open + 1)..close].Trim();
            if (inside.Contains(':') || inside.Contains('.'))
                return $"({inside})";
        }

        return null;
    }
}
