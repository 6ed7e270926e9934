using System.Text;

namespace Wellavik.PDFTools.Mdns;

/// <summary>Die Eintragsarten, die der Spooler braucht.</summary>
public enum DnsRecordType : ushort
{
    /// <summary>IPv4-Adresse.</summary>
    A = 1,

    /// <summary>Verweis auf einen anderen Namen.</summary>
    Ptr = 12,

    /// <summary>Schlüssel=Wert-Texte.</summary>
    Txt = 16,

    /// <summary>Zielrechner und Port eines Dienstes.</summary>
    Srv = 33,

    /// <summary>Jede Art (nur in Fragen).</summary>
    Any = 255,
}

/// <summary>Eine Frage der Klasse IN; <c>Unicast</c> ist das QU-Bit (oberstes Bit der Klasse).</summary>
public sealed record DnsQuestion(string Name, DnsRecordType Type, bool Unicast = false);

/// <summary>Ein Eintrag der Klasse IN; <c>Data</c> ist RDATA (Namen unkomprimiert), <c>CacheFlush</c> das oberste Klassenbit.</summary>
public sealed record DnsRecord(string Name, DnsRecordType Type, uint Ttl, byte[] Data, bool CacheFlush = false);

/// <summary>Ein DNS-Paket mit Fragen und Einträgen; die Kennung ist wie bei mDNS üblich 0.</summary>
public sealed record DnsMessage
{
    /// <summary>Antwort statt Frage (QR-Bit).</summary>
    public bool IsResponse { get; init; }

    /// <summary>Autoritative Antwort (AA-Bit).</summary>
    public bool Authoritative { get; init; }

    /// <summary>Die Fragen.</summary>
    public IReadOnlyList<DnsQuestion> Questions { get; init; } = [];

    /// <summary>Die Antworten.</summary>
    public IReadOnlyList<DnsRecord> Answers { get; init; } = [];

    /// <summary>Der Autoritätsteil (bei Proben die vorgeschlagenen Einträge).</summary>
    public IReadOnlyList<DnsRecord> Authorities { get; init; } = [];

    /// <summary>Die Zusatzeinträge.</summary>
    public IReadOnlyList<DnsRecord> Additionals { get; init; } = [];
}

/// <summary>Liest DNS-Pakete; Beschädigtes oder Abgeschnittenes wirft <see cref="InvalidDataException"/>.</summary>
public static class DnsMessageReader
{
    /// <summary>Liest ein Paket samt komprimierter Namen.</summary>
    public static DnsMessage Read(byte[] packet)
    {
        var flags = U16(packet, 2);
        var pos = 12;
        var questions = new List<DnsQuestion>();
        for (var i = U16(packet, 4); i > 0; i--)
        {
            var name = ReadName(packet, ref pos, null);
            questions.Add(new(name, (DnsRecordType)U16(packet, pos), (U16(packet, pos + 2) & 0x8000) != 0));
            pos += 4;
        }

        return new DnsMessage
        {
            IsResponse = (flags & 0x8000) != 0,
            Authoritative = (flags & 0x0400) != 0,
            Questions = questions,
            Answers = ReadRecords(packet, ref pos, U16(packet, 6)),
            Authorities = ReadRecords(packet, ref pos, U16(packet, 8)),
            Additionals = ReadRecords(packet, ref pos, U16(packet, 10)),
        };
    }

    private static List<DnsRecord> ReadRecords(byte[] p, ref int pos, int count)
    {
        var records = new List<DnsRecord>();
        for (; count > 0; count--)
        {
            var name = ReadName(p, ref pos, null);
            var type = (DnsRecordType)U16(p, pos);
            var flush = (U16(p, pos + 2) & 0x8000) != 0;
            var ttl = (uint)(U16(p, pos + 4) << 16 | U16(p, pos + 6));
            var end = pos + 10 + U16(p, pos + 8);
            pos += 10;
            if (end > p.Length)
            {
                throw Damaged();
            }

            var data = p[pos..end];
            if (type is DnsRecordType.Ptr or DnsRecordType.Srv)
            {
                // Namen in RDATA ausgepackt ablegen: gleiche Daten sind dann gleiche Bytes.
                var fix = type == DnsRecordType.Srv ? 6 : 0;
                var raw = new List<byte>(data.Take(fix));
                pos += fix;
                ReadName(p, ref pos, raw);
                if (pos != end)
                {
                    throw Damaged();
                }
                data = [.. raw];
            }
            pos = end;
            records.Add(new(name, type, ttl, data, flush));
        }
        return records;
    }

    /// <summary>Liest einen Namen; <paramref name="raw"/> bekommt ihn unkomprimiert in Wire-Form.</summary>
    private static string ReadName(byte[] p, ref int pos, List<byte>? raw)
    {
        var labels = new List<string>();
        int at = pos, limit = pos;
        var jumped = false;
        while (true)
        {
            if (at >= p.Length)
            {
                throw Damaged();
            }

            int length = p[at];
            if (length == 0)
            {
                break;
            }

            if (length >= 0xC0)
            {
                // Zeiger nur vor den Anfang des zuletzt Gelesenen: die Grenze sinkt, Schleifen sind unmöglich.
                var target = U16(p, at) & 0x3FFF;
                if (target >= limit)
                {
                    throw Damaged();
                }
                if (!jumped)
                {
                    pos = at + 2;
                    jumped = true;
                }
                at = limit = target;
                continue;
            }

            if (length > 63 || at + 1 + length > p.Length)
            {
                throw Damaged();
            }
            labels.Add(Encoding.UTF8.GetString(p, at + 1, length));
            raw?.AddRange(p.AsSpan(at, 1 + length));
            at += 1 + length;
        }

        raw?.Add(0);
        if (!jumped)
        {
            pos = at + 1;
        }
        return string.Join('.', labels);
    }

    private static int U16(byte[] p, int at) =>
        at + 2 <= p.Length ? p[at] << 8 | p[at + 1] : throw Damaged();

    private static InvalidDataException Damaged() => new("Beschädigtes oder abgeschnittenes DNS-Paket.");
}

/// <summary>Schreibt DNS-Pakete; Namen außerhalb von RDATA werden komprimiert.</summary>
public static class DnsMessageWriter
{
    /// <summary>Das Paket in Wire-Form.</summary>
    public static byte[] Write(DnsMessage message)
    {
        var o = new List<byte>();
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        int[] header =
        [
            0, (message.IsResponse ? 0x8000 : 0) | (message.Authoritative ? 0x0400 : 0),
            message.Questions.Count, message.Answers.Count, message.Authorities.Count, message.Additionals.Count,
        ];
        foreach (var value in header)
        {
            Put16(o, value);
        }

        foreach (var q in message.Questions)
        {
            WriteName(o, q.Name, seen);
            Put16(o, (int)q.Type);
            Put16(o, q.Unicast ? 0x8001 : 1);
        }

        foreach (var r in message.Answers.Concat(message.Authorities).Concat(message.Additionals))
        {
            WriteName(o, r.Name, seen);
            Put16(o, (int)r.Type);
            Put16(o, r.CacheFlush ? 0x8001 : 1);
            Put16(o, (int)(r.Ttl >> 16));
            Put16(o, (int)r.Ttl);
            Put16(o, r.Data.Length);
            o.AddRange(r.Data);
        }
        return [.. o];
    }

    /// <summary>Schreibt einen Namen; bekannte Endungen aus <paramref name="seen"/> als Zeiger.</summary>
    internal static void WriteName(List<byte> o, string name, Dictionary<string, int>? seen)
    {
        for (; name.Length > 0; name = name.Contains('.') ? name[(name.IndexOf('.') + 1)..] : "")
        {
            if (seen is not null)
            {
                if (seen.TryGetValue(name, out var at))
                {
                    Put16(o, 0xC000 | at);
                    return;
                }
                if (o.Count < 0x3FFF)
                {
                    seen[name] = o.Count;
                }
            }

            var label = Encoding.UTF8.GetBytes(name.Split('.')[0]);
            if (label.Length is 0 or > 63)
            {
                throw new ArgumentException($"Ungültiger DNS-Name: '{name}'.", nameof(name));
            }
            o.Add((byte)label.Length);
            o.AddRange(label);
        }
        o.Add(0);
    }

    private static void Put16(List<byte> o, int value)
    {
        o.Add((byte)(value >> 8));
        o.Add((byte)value);
    }
}
