using System.Net;
using System.Text;
using static Wellavik.PDFTools.Mdns.IppServiceAnnouncement;

namespace Wellavik.PDFTools.Mdns;

/// <summary>Angaben der Bekanntmachung; Note bis Staple sind TXT-Schlüssel, nur gesetzt geschrieben.</summary>
public sealed record IppServiceAnnouncementOptions(
    string InstanceName,
    string HostName,
    IPAddress Address,
    ushort Port,
    string ResourcePath,
    IReadOnlyList<string> DocumentFormats,
    string Urf,
    string MakeAndModel,
    string? Note,
    string? AdminUrl,
    string? Uuid,
    bool Color,
    bool Duplex,
    bool Staple,
    uint TimeToLive);

/// <summary>Baut die Einträge und das Paket der Bekanntmachung (RFC 6763).</summary>
public static class IppServiceAnnouncement
{
    /// <summary>Der Dienstname im lokalen Netz.</summary>
    public const string ServiceName = "_ipp._tcp.local";

    /// <summary>PTR, SRV, TXT und A; die drei letzten mit Cache-Flush-Bit.</summary>
    public static IReadOnlyList<DnsRecord> BuildRecords(IppServiceAnnouncementOptions o)
    {
        var instance = FullName(o.InstanceName);
        var host = o.HostName + ".local";
        var ptr = new List<byte>();
        DnsMessageWriter.WriteName(ptr, instance, null);
        List<byte> srv = [0, 0, 0, 0, (byte)(o.Port >> 8), (byte)o.Port];
        DnsMessageWriter.WriteName(srv, host, null);

        var txt = new List<byte>();
        (string Key, string? Value)[] keys =
        [
            ("txtvers", "1"), ("qtotal", "1"), ("rp", o.ResourcePath), ("ty", o.MakeAndModel),
            ("pdl", string.Join(',', o.DocumentFormats)), ("URF", o.Urf), ("note", o.Note),
            ("adminurl", o.AdminUrl), ("UUID", o.Uuid), ("Color", o.Color ? "T" : null),
            ("Duplex", o.Duplex ? "T" : null), ("Staple", o.Staple ? "T" : null),
        ];
        foreach (var (key, value) in keys.Where(k => k.Value is not null))
        {
            var entry = Encoding.UTF8.GetBytes(key + "=" + value);
            txt.Add((byte)entry.Length);
            txt.AddRange(entry);
        }

        return
        [
            new(ServiceName, DnsRecordType.Ptr, o.TimeToLive, [.. ptr]),
            new(instance, DnsRecordType.Srv, o.TimeToLive, [.. srv], true),
            new(instance, DnsRecordType.Txt, o.TimeToLive, [.. txt], true),
            new(host, DnsRecordType.A, o.TimeToLive, o.Address.GetAddressBytes(), true),
        ];
    }

    /// <summary>Die Bekanntmachung: eine autoritative Antwort mit allen Einträgen.</summary>
    public static DnsMessage Build(IppServiceAnnouncementOptions options) =>
        new() { IsResponse = true, Authoritative = true, Answers = BuildRecords(options) };

    internal static string FullName(string instanceName) => instanceName + "." + ServiceName;

    internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Ob der Name noch geprüft wird oder schon beansprucht ist.</summary>
public enum MdnsClaimStatus
{
    /// <summary>Proben laufen.</summary>
    Probing,

    /// <summary>Niemand hat widersprochen; der Name gehört uns.</summary>
    Claimed,
}

/// <summary>Stand der Prüfung: Wunsch- und aktueller Name, Widersprüche, gesendete Proben, nächster Schritt.</summary>
public sealed record MdnsProbeState(
    string DesiredName, string InstanceName, int Conflicts, int ProbesSent, MdnsClaimStatus Status, DateTimeOffset NextStepAt);

/// <summary>Prüft den Dienstnamen vor der Bekanntmachung (RFC 6762, Abschnitt 8) und weicht bei Widerspruch aus.</summary>
public static class MdnsProbing
{
    private static readonly TimeSpan ProbeInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>Beginnt die Prüfung des gewünschten Namens; die erste Probe ist sofort fällig.</summary>
    public static MdnsProbeState Start(string name, DateTimeOffset now) =>
        new(name, name, 0, 0, MdnsClaimStatus.Probing, now);

    /// <summary>Der fällige Schritt: eine der drei Proben oder, 250 ms nach der dritten, die Beanspruchung.</summary>
    public static (MdnsProbeState State, DnsMessage? Message) Step(
        MdnsProbeState state, IReadOnlyList<DnsRecord> records, DateTimeOffset now)
    {
        if (state.Status == MdnsClaimStatus.Claimed || now < state.NextStepAt)
        {
            return (state, null);
        }
        if (state.ProbesSent >= 3)
        {
            return (state with { Status = MdnsClaimStatus.Claimed }, null);
        }

        var name = FullName(state.InstanceName);
        var probe = new DnsMessage
        {
            // Ohne QU-Bit: die Verteidigung eines anderen Spoolers kommt dann per Multicast
            // bei jedem Socket auf Port 5353 an, nicht nur bei einem.
            Questions = [new(name, DnsRecordType.Any)],
            Authorities = [.. records.Where(r => Same(r.Name, name))],
        };
        return (state with { ProbesSent = state.ProbesSent + 1, NextStepAt = now + ProbeInterval }, probe);
    }

    /// <summary>Wertet ein Paket aus: widerspricht eine Antwort unserem Namen, geht es mit „Name (n)“ von vorn los.</summary>
    public static MdnsProbeState OnIncoming(
        MdnsProbeState state, DnsMessage incoming, IReadOnlyList<DnsRecord> records, DateTimeOffset now)
    {
        // Fragen und das eigene Echo widersprechen nie; ein Abschied (TTL 0) gibt den Namen frei.
        var name = FullName(state.InstanceName);
        var conflict = incoming.IsResponse && incoming.Answers.Concat(incoming.Authorities).Concat(incoming.Additionals)
            .Any(r => r.Ttl > 0 && Same(r.Name, name) && !records.Any(
                m => m.Type == r.Type && Same(m.Name, r.Name) && m.Data.AsSpan().SequenceEqual(r.Data)));
        if (!conflict)
        {
            return state;
        }

        var conflicts = state.Conflicts + 1;
        return new(state.DesiredName, $"{state.DesiredName} ({conflicts + 1})", conflicts, 0, MdnsClaimStatus.Probing, now);
    }
}

/// <summary>Eine Antwort und ob sie per Unicast an den Fragenden geht.</summary>
public sealed record MdnsResponse(DnsMessage Message, bool Unicast);

/// <summary>Beantwortet mDNS-Fragen aus den eigenen Einträgen.</summary>
public static class MdnsResponder
{
    /// <summary>Die Antwort auf eine Frage; <c>null</c> für Antworten und Unbeantwortbares.</summary>
    public static MdnsResponse? Respond(DnsMessage query, IReadOnlyList<DnsRecord> records)
    {
        if (query.IsResponse)
        {
            return null;
        }

        var answers = records.Where(r => query.Questions.Any(q => Same(q.Name, r.Name)
            && (q.Type == DnsRecordType.Any || q.Type == r.Type))).ToList();
        if (answers.Count == 0)
        {
            return null;
        }

        // Zu einem PTR gehören SRV, TXT und A als Zusatz, damit niemand nachfragen muss.
        List<DnsRecord> additionals = answers.Any(r => r.Type == DnsRecordType.Ptr)
            ? [.. records.Where(r => r.Type is DnsRecordType.Srv or DnsRecordType.Txt or DnsRecordType.A && !answers.Contains(r))]
            : [];
        var message = new DnsMessage { IsResponse = true, Authoritative = true, Answers = answers, Additionals = additionals };
        return new(message, query.Questions.Any(q => q.Unicast));
    }
}

/// <summary>Baut das Abmelde-Paket für das Herunterfahren.</summary>
public static class MdnsGoodbye
{
    /// <summary>Die Einträge der Bekanntmachung mit TTL 0.</summary>
    public static DnsMessage Build(DnsMessage announcement) =>
        announcement with { Answers = [.. announcement.Answers.Select(r => r with { Ttl = 0 })] };
}
