using System.Net;

namespace Wellavik.PDFTools.Printing;

/// <summary>Grund, aus dem ein Druckauftrag abgelehnt wird.</summary>
public enum DenyReason
{
    /// <summary>Die Adresse liegt in keinem erlaubten Netz.</summary>
    NotAllowed,

    /// <summary>Auftragsgröße oder Kontingent überschritten.</summary>
    QuotaExceeded,
}

/// <summary>Zugriffsregel für Druckaufträge: erlaubte Netze, größter Auftrag und Kontingent.</summary>
public static class IppAccessPolicy
{
    /// <summary>Vorgaben der Regel; ein fehlender Wert bedeutet keine Grenze, ein fehlendes Fenster einen Tag.</summary>
    public sealed record Options(IReadOnlyList<string>? AllowedCidrs, long? MaxJobBytes, long? QuotaBytes, int? QuotaJobs, TimeSpan? Window);

    /// <summary>Ergebnis der Prüfung; der Grund wird zur IPP-Statusmeldung.</summary>
    public sealed record Decision(bool Allowed, DenyReason? Cause, string Reason);

    /// <summary>Ein angenommener Auftrag im Verbrauchsprotokoll.</summary>
    public sealed record UsageRecord(long Bytes, DateTimeOffset At);

    /// <summary>Prüft einen Auftrag gegen erlaubte Netze, größten Auftrag und Kontingent im Zeitfenster.</summary>
    public static Decision Evaluate(Options options, string? remoteIp, long size, IReadOnlyList<UsageRecord> history, DateTimeOffset now)
    {
        if (options.AllowedCidrs is { } cidrs && !IsAllowed(cidrs, remoteIp))
        {
            return new(false, DenyReason.NotAllowed, "Dieser Rechner darf hier nicht drucken.");
        }

        if (size > options.MaxJobBytes)
        {
            return Quota("Der Druckauftrag ist zu groß.");
        }

        DateTimeOffset since = now - (options.Window ?? TimeSpan.FromDays(1));
        List<UsageRecord> recent = history.Where(r => r.At > since).ToList();
        if (recent.Sum(r => r.Bytes) + size > options.QuotaBytes)
        {
            return Quota("Das Datenkontingent dieses Rechners ist erschöpft.");
        }

        if (recent.Count + 1 > options.QuotaJobs)
        {
            return Quota("Das Auftragskontingent dieses Rechners ist erschöpft.");
        }

        return new(true, null, string.Empty);
    }

    private static Decision Quota(string reason) => new(false, DenyReason.QuotaExceeded, reason);

    private static bool IsAllowed(IReadOnlyList<string> cidrs, string? remoteIp)
    {
        if (!IPAddress.TryParse(remoteIp, out IPAddress? address))
        {
            return false;
        }

        // Kestrel meldet IPv4-Aufrufer am Dual-Stack-Socket als ::ffff:a.b.c.d.
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        byte[] host = address.GetAddressBytes();
        return cidrs.Any(cidr => Contains(cidr.Trim(), host));
    }

    /// <summary>Ob die Adresse im Netz liegt; eine Adresse ohne Präfix ist ein einzelner Rechner.</summary>
    private static bool Contains(string cidr, byte[] host)
    {
        string[] parts = cidr.Split('/');
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out IPAddress? network))
        {
            return false;
        }

        byte[] net = network.GetAddressBytes();
        int prefix = net.Length * 8;
        if (net.Length != host.Length
            || (parts.Length == 2 && (!int.TryParse(parts[1], out prefix) || prefix < 0 || prefix > net.Length * 8)))
        {
            return false;
        }

        for (int bit = 0; bit < prefix; bit++)
        {
            if (((net[bit >> 3] ^ host[bit >> 3]) & (0x80 >> (bit & 7))) != 0)
            {
                return false;
            }
        }

        return true;
    }
}
