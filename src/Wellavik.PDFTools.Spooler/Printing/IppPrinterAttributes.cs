using System.Globalization;
using static Wellavik.PDFTools.Printing.IppValueTag;

namespace Wellavik.PDFTools.Printing;

/// <summary>Die Druckerattribute, die Get-Printer-Attributes liefert.</summary>
/// <param name="name">Druckername.</param>
/// <param name="uri">Druckadresse.</param>
/// <param name="attributes">Feste Attribute.</param>
public sealed class IppPrinterAttributes(string name, string uri, IReadOnlyList<IppAttribute> attributes)
{
    /// <summary>Angebotene Werte mit Bezeichnung; der erste ist Vorgabe.</summary>
    internal static readonly (string Attribute, string Value, string Label)[] Choices =
    [
        ("media", "iso_a4_210x297mm", "A4"),
        ("media", "iso_a5_148x210mm", "A5"),
        ("media", "iso_a3_297x420mm", "A3"),
        ("media", "na_letter_8.5x11in", "US Letter"),
        ("media", "na_legal_8.5x14in", "US Legal"),
        ("sides", "one-sided", "Einseitig"),
        ("sides", "two-sided-long-edge", "Beidseitig (lange Kante)"),
        ("sides", "two-sided-short-edge", "Beidseitig (kurze Kante)"),
        ("print-color-mode", "color", "Farbe"),
        ("print-color-mode", "monochrome", "Schwarzweiß"),
        ("print-quality", "4", "Normal"),
        ("print-quality", "3", "Entwurf"),
        ("print-quality", "5", "Hoch"),
        ("finishings", "3", "Keine"),
    ];

    /// <summary>Druckername.</summary>
    public string Name => name;

    /// <summary>Druckadresse (printer-uri-supported).</summary>
    public string Uri => uri;

    /// <summary>Feste Attribute des Druckers.</summary>
    public IReadOnlyList<IppAttribute> Attributes => attributes;

    /// <summary>Der virtuelle PDF-Drucker unter der angegebenen Adresse.</summary>
    public static IppPrinterAttributes Default(string uri)
    {
        // ipp://host/… wird zu http://host.
        string web = "http" + uri[3..uri.IndexOf('/', 7)];
        // Makes one attribute whose values all share the tag; with several strings, as for
        // "ipp-versions-supported", the attribute gets one value per string.
        IppAttribute T(IppValueTag tag, string name, params string[] values) => new(name, values.Select(v => IppValue.Of(tag, v)));
        // Flattens a collection into the IPP wire order: a begin marker, then for each member a
        // member-name value followed by that member's values, then an end marker. Nested
        // collections are passed in as values, so they nest inside the outer markers.
        IEnumerable<IppValue> Col(params (string Member, IEnumerable<IppValue> Values)[] members) =>
            [new(BegCollection, []), .. members.SelectMany(m => m.Values.Prepend(IppValue.Of(MemberAttrName, m.Member))), new(EndCollection, [])];
        // For "iso_a4_210x297mm" the slice after the last underscore, minus the two-letter unit,
        // is "210x297"; "mm" scales by 100 to give 21000 × 29700. For "na_letter_8.5x11in" the
        // unit "in" scales by 2540 to give 21590 × 27940, truncated to whole numbers.
        IEnumerable<IppValue> MediaCol(string media)
        {
            // Maße aus dem PWG-Namen (…_210x297mm, …_8.5x11in) in Hundertstelmillimetern.
            int[] size = [.. media[(media.LastIndexOf('_') + 1)..^2].Split('x')
                .Select(s => (int)(double.Parse(s, CultureInfo.InvariantCulture) * (media[^2] == 'm' ? 100 : 2540)))];
            // Gives the nesting media-col → media-size → x-dimension/y-dimension, with one integer
            // in each.
            return Col(("media-size", Col(("x-dimension", [IppValue.Of(size[0])]), ("y-dimension", [IppValue.Of(size[1])]))));
        }

        // Keeps the order of Choices, so media[0] is A4 and becomes media-col-default.
        string[] media = [.. Choices.Where(c => c.Attribute == "media").Select(c => c.Value)];
        // The value body is BigEndian(300, 300) followed by a single units byte of 3. It is shared
        // by the supported and default resolution attributes.
        IppValue resolution = new(Resolution, [.. IppValue.BigEndian(300, 300), 3]);
        List<IppAttribute> attributes =
        [
            T(IppValueTag.Uri, "printer-uri-supported", uri),
            T(Keyword, "uri-security-supported", "none"),
            T(Keyword, "uri-authentication-supported", "none"),
            T(NameWithoutLanguage, "printer-name", "Wellavik PDF"),
            T(TextWithoutLanguage, "printer-info", "Virtueller PDF-Drucker"),
            T(TextWithoutLanguage, "printer-location", ""),
            T(TextWithoutLanguage, "printer-make-and-model", "Wellavik PDF Virtual Printer"),
            T(IppValueTag.Uri, "printer-more-info", web + "/ipp/status"),
            T(IppValueTag.Uri, "printer-icons", [.. new[] { 48, 128, 512 }.Select(s => $"{web}/ipp/icons/{s}.png")]),
            T(IppValueTag.Uri, "printer-strings-uri", web + "/ipp/strings/de.strings"),
            new("printer-state", IppValue.Of(3, IppValueTag.Enum)),
            T(Keyword, "printer-state-reasons", "none"),
            new("printer-is-accepting-jobs", IppValue.Of(true)),
            new("operations-supported", System.Enum.GetValues<IppOperation>().Select(o => IppValue.Of((int)o, IppValueTag.Enum))),
            T(Charset, "charset-configured", "utf-8"),
            T(Charset, "charset-supported", "utf-8"),
            T(NaturalLanguage, "natural-language-configured", "de"),
            T(NaturalLanguage, "generated-natural-language-supported", "de"),
            T(MimeMediaType, "document-format-supported", "application/pdf"),
            T(MimeMediaType, "document-format-default", "application/pdf"),
            T(Keyword, "ipp-versions-supported", "1.1", "2.0"),
            T(Keyword, "compression-supported", "none"),
            T(Keyword, "pdl-override-supported", "not-attempted"),
            new("copies-supported", new IppValue(RangeOfInteger, IppValue.BigEndian(1, 1))),
            new("copies-default", IppValue.Of(1)),
            new("printer-resolution-supported", resolution),
            new("printer-resolution-default", resolution),
            new("media-col-database", media.SelectMany(MediaCol)),
            new("media-col-default", MediaCol(media[0])),
        ];
        // GroupBy keeps both the first-appearance order of the attributes and the order of the
        // choices within each group, so the output order follows the table.
        foreach (var offered in Choices.GroupBy(c => c.Attribute))
        {
            // Numeric values become enums and all others become keywords: print-quality "4", "3"
            // and "5" and finishings "3" are enums, while media, sides and colour modes are
            // keywords.
            IppValue[] values = [.. offered.Select(c => int.TryParse(c.Value, out int e) ? IppValue.Of(e, IppValueTag.Enum) : IppValue.Of(Keyword, c.Value))];
            attributes.Add(new(offered.Key + "-supported", values));
            // The first choice in the table is the default, e.g. print-quality 4 and sides
            // one-sided.
            attributes.Add(new(offered.Key + "-default", values[0]));
        }
        return new("Wellavik PDF", uri, attributes);
    }
}

/// <summary>Deutsche Bezeichnungen der angebotenen Werte (.strings zu printer-strings-uri).</summary>
public static class PrinterStrings
{
    /// <summary>Je angebotenem Wert eine Zeile <c>"attribut.wert" = "Bezeichnung";</c>.</summary>
    public static string Build(IppPrinterAttributes printer) => string.Concat(IppPrinterAttributes.Choices
        .Where(c => printer.Attributes.Any(a => a.Name == c.Attribute + "-supported"))
        .Select(c => $"\"{c.Attribute}.{c.Value}\" = \"{c.Label}\";\n"));
}
