using System.Buffers.Binary;
using System.Text;

namespace Wellavik.PDFTools.Printing;

/// <summary>Unterstützte Operationen (RFC 8011).</summary>
public enum IppOperation { PrintJob = 2, ValidateJob = 4, CreateJob = 5, SendDocument = 6, CancelJob = 8, GetJobAttributes = 9, GetJobs = 10, GetPrinterAttributes = 11 }

/// <summary>Statuscodes (RFC 8011).</summary>
public enum IppStatus
{
    SuccessfulOk = 0, ClientErrorBadRequest = 0x400, ClientErrorNotAuthorized = 0x403, ClientErrorNotPossible = 0x404, ClientErrorNotFound = 0x406,
    ClientErrorRequestEntityTooLarge = 0x408, ClientErrorDocumentFormatNotSupported = 0x40A, ServerErrorOperationNotSupported = 0x501,
}

/// <summary>Gruppenmarken (RFC 8010).</summary>
public enum IppDelimiterTag : byte { OperationAttributes = 1, JobAttributes = 2, EndOfAttributes = 3, PrinterAttributes = 4, UnsupportedAttributes = 5 }

/// <summary>Wertmarken (RFC 8010).</summary>
public enum IppValueTag : byte
{
    Integer = 0x21, Boolean = 0x22, Enum = 0x23, Resolution = 0x32, RangeOfInteger = 0x33, BegCollection = 0x34, EndCollection = 0x37,
    TextWithoutLanguage = 0x41, NameWithoutLanguage = 0x42, Keyword = 0x44, Uri = 0x45, Charset = 0x47, NaturalLanguage = 0x48,
    MimeMediaType = 0x49, MemberAttrName = 0x4A,
}

/// <summary>Fehlerhafte oder abgeschnittene IPP-Nachricht.</summary>
public sealed class IppProtocolException(string message) : Exception(message);

/// <summary>Ein Attributwert, wie er übertragen wird.</summary>
/// <param name="Tag">Wertmarke.</param>
/// <param name="Bytes">Rohbytes des Werts.</param>
public readonly record struct IppValue(IppValueTag Tag, byte[] Bytes)
{
    /// <summary>Textwert.</summary>
    public static IppValue Of(IppValueTag tag, string text) => new(tag, Encoding.UTF8.GetBytes(text));

    /// <summary>Ganzzahl- oder Aufzählungswert.</summary>
    public static IppValue Of(int value, IppValueTag tag = IppValueTag.Integer) => new(tag, BigEndian(value));

    /// <summary>Wahrheitswert.</summary>
    public static IppValue Of(bool value) => new(IppValueTag.Boolean, [(byte)(value ? 1 : 0)]);

    /// <summary>Wert als UTF-8-Text.</summary>
    public string AsString() => Encoding.UTF8.GetString(Bytes);

    internal static byte[] BigEndian(params int[] values) =>
        [.. values.SelectMany(v => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v })];
}

/// <summary>Ein Attribut; Sammlungen liegen flach als Folgewerte vor.</summary>
public sealed class IppAttribute(string name, params IEnumerable<IppValue> values)
{
    /// <summary>Attributname.</summary>
    public string Name { get; } = name;

    /// <summary>Werte in Übertragungsreihenfolge.</summary>
    public List<IppValue> Values { get; } = [.. values];

    /// <summary>Attribut mit einem Textwert.</summary>
    public static IppAttribute Text(IppValueTag tag, string name, string value) => new(name, IppValue.Of(tag, value));

    /// <summary>Erster Wert als Ganzzahl.</summary>
    public int? AsInteger() => Values is [{ Bytes.Length: 4 } first, ..] ? BinaryPrimitives.ReadInt32BigEndian(first.Bytes) : null;

    /// <summary>Erster Wert als Text.</summary>
    public string? AsString() => Values is [var first, ..] ? first.AsString() : null;
}

/// <summary>Eine Attributgruppe der Nachricht.</summary>
public sealed class IppAttributeGroup(IppDelimiterTag tag)
{
    /// <summary>Trennmarke der Gruppe.</summary>
    public IppDelimiterTag Tag { get; } = tag;

    /// <summary>Attribute in Übertragungsreihenfolge.</summary>
    public List<IppAttribute> Attributes { get; } = [];

    /// <summary>Hängt ein Attribut an.</summary>
    public void Add(IppAttribute attribute) => Attributes.Add(attribute);
}

/// <summary>IPP-Anfrage oder -Antwort (RFC 8010, 3.1.1).</summary>
public sealed class IppMessage
{
    /// <summary>Protokollversion (0x0200 = 2.0).</summary>
    public int Version { get; set; } = 0x0200;

    /// <summary>Operation (Anfrage) oder Status (Antwort) als Rohwert.</summary>
    public int Code { get; set; }

    /// <summary>Kennung der Anfrage.</summary>
    public int RequestId { get; set; }

    /// <summary>Operation der Anfrage.</summary>
    public IppOperation Operation { get => (IppOperation)Code; set => Code = (int)value; }

    /// <summary>Status der Antwort.</summary>
    public IppStatus Status { get => (IppStatus)Code; set => Code = (int)value; }

    /// <summary>Attributgruppen in Übertragungsreihenfolge.</summary>
    public List<IppAttributeGroup> Groups { get; } = [];

    /// <summary>Dokument hinter der Endmarke.</summary>
    public byte[] Data { get; set; } = [];

    /// <summary>Antwort mit Version und Kennung der Anfrage.</summary>
    public static IppMessage Response(IppStatus status, IppMessage request) =>
        new() { Version = request.Version, Status = status, RequestId = request.RequestId };

    /// <summary>Antwort mit der angegebenen Kennung.</summary>
    public static IppMessage Response(IppStatus status, int requestId) => new() { Status = status, RequestId = requestId };

    /// <summary>Hängt eine neue Attributgruppe an.</summary>
    public IppAttributeGroup AddGroup(IppDelimiterTag tag)
    {
        IppAttributeGroup group = new(tag);
        Groups.Add(group);
        return group;
    }

    /// <summary>Erstes Attribut des Namens in Gruppen dieser Art.</summary>
    public IppAttribute? Find(IppDelimiterTag group, string name) =>
        Groups.Where(g => g.Tag == group).SelectMany(g => g.Attributes).FirstOrDefault(a => a.Name == name);
}

/// <summary>Liest IPP-Nachrichten (RFC 8010).</summary>
public static class IppReader
{
    /// <summary>Zerlegt eine Nachricht oder wirft <see cref="IppProtocolException"/>.</summary>
    public static IppMessage Read(byte[] bytes)
    {
        int pos = 0;
        byte[] Take(int count) => count <= bytes.Length - pos
            ? bytes[pos..(pos += count)]
            : throw new IppProtocolException("IPP-Nachricht ist abgeschnitten.");
        int Short() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));

        // Nur Version 1.x und 2.x.
        IppMessage message = new() { Version = Short(), Code = Short(), RequestId = BinaryPrimitives.ReadInt32BigEndian(Take(4)) };
        if (message.Version >> 8 is not (1 or 2))
        {
            throw new IppProtocolException("Keine IPP-Nachricht.");
        }

        IppAttributeGroup? group = null;
        IppAttribute? attribute = null;
        for (byte tag = Take(1)[0]; tag != (byte)IppDelimiterTag.EndOfAttributes; tag = Take(1)[0])
        {
            if (tag < 0x10)
            {
                group = tag > 0 ? message.AddGroup((IppDelimiterTag)tag) : throw new IppProtocolException("Ungültige Gruppenmarke.");
                attribute = null;
                continue;
            }

            string name = Encoding.UTF8.GetString(Take(Short()));
            IppValue value = new((IppValueTag)tag, Take(Short()));
            if (name.Length > 0 && group is not null)
            {
                group.Add(attribute = new IppAttribute(name));
            }

            // Ohne Namen: Zusatzwert oder Sammlungsteil des vorigen Attributs.
            (attribute ?? throw new IppProtocolException("Wert ohne Attribut.")).Values.Add(value);
        }

        message.Data = bytes[pos..];
        return message;
    }
}

/// <summary>Schreibt IPP-Nachrichten (RFC 8010).</summary>
public static class IppWriter
{
    /// <summary>Kodiert die Nachricht samt Dokument.</summary>
    public static byte[] Write(IppMessage message)
    {
        MemoryStream stream = new();
        void Put(int value, int count) => stream.Write(IppValue.BigEndian(value), 4 - count, count);

        Put(message.Version, 2);
        Put(message.Code, 2);
        Put(message.RequestId, 4);
        foreach (IppAttributeGroup group in message.Groups)
        {
            stream.WriteByte((byte)group.Tag);
            foreach (IppAttribute attribute in group.Attributes)
            {
                // Nur der erste Wert trägt den Namen.
                byte[] name = Encoding.UTF8.GetBytes(attribute.Name);
                foreach (IppValue value in attribute.Values)
                {
                    stream.WriteByte((byte)value.Tag);
                    Put(name.Length, 2);
                    stream.Write(name);
                    Put(value.Bytes.Length, 2);
                    stream.Write(value.Bytes);
                    name = [];
                }
            }
        }

        stream.WriteByte((byte)IppDelimiterTag.EndOfAttributes);
        stream.Write(message.Data);
        return stream.ToArray();
    }
}
