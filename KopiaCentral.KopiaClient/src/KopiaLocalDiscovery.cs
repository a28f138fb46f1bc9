using System.Net;
using System.Net.NetworkInformation;

namespace KopiaCentral.KopiaClient;

/// <summary>Finds the local ports a Kopia server may be listening on.</summary>
public static class KopiaLocalDiscovery
{
    /// <summary>TCP ports above 1023 listening on loopback or on every address, in order.</summary>
    public static IReadOnlyList<int> FindListeningPorts()
    {
        try
        {
            return IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners()
                .Where(e => e.Port > 1023 &&
                            (IPAddress.IsLoopback(e.Address) || e.Address.Equals(IPAddress.Any) || e.Address.Equals(IPAddress.IPv6Any)))
                .Select(e => e.Port)
                .Distinct()
                .Order()
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    public static string DescribeDiscovery(string? baseUrl)
    {
        var ports = FindListeningPorts();
        return ports.Count == 0
            ? $"nessuna porta locale in ascolto trovata (configurato: {baseUrl})"
            : $"configurato: {baseUrl}; porte locali in ascolto: {string.Join(", ", ports.Take(20))}";
    }
}
