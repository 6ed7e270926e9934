namespace Wellavik.PDFTools.Spooler.Model;

/// <summary>
/// Schreibung eines am Spooler abgelegten Druckauftrags.
/// </summary>
/// <remarks>
/// Ein Auftrag trägt als Namen „auftrag-&lt;nummer&gt;-&lt;absender&gt;.pdf". Ein Name ohne lesbare
/// Nummer ist kein Eintrag.
/// </remarks>
public static class PrintSpoolFileName
{
    private const string Prefix = "auftrag-";
    private const string Suffix = ".pdf";

    /// <summary>
    /// Zerlegt einen Dateinamen in Auftragsnummer und Absender; gelingt es nicht,
    /// liefert sie <see langword="false"/> und eine leere Nummer.
    /// </summary>
    /// <remarks>
    /// Trennstrich ist der <em>erste</em> nach der Nummer: der Absender darf selbst Striche
    /// führen. Die Groß- und Kleinschreibung der Endung ist gleich.
    /// </remarks>
    public static bool TryParse(string fileName, out int jobId, out string absender)
    {
        ArgumentNullException.ThrowIfNull(fileName);

        jobId = 0;
        absender = string.Empty;

        // The prefix must match exactly, while the suffix ignores case: "auftrag-3-x.PDF" parses
        // and "Auftrag-3-x.pdf" does not. The length check rejects "auftrag-.pdf", which has
        // nothing between prefix and suffix.
        if (!fileName.StartsWith(Prefix, StringComparison.Ordinal)
            || !fileName.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)
            || fileName.Length <= Prefix.Length + Suffix.Length)
        {
            return false;
        }

        string inhalt = fileName[Prefix.Length..^Suffix.Length];
        // With "auftrag-12-max-muster.pdf" the content is "12-max-muster", giving number 12 and
        // sender "max-muster".
        int trennstrich = inhalt.IndexOf('-');
        if (trennstrich <= 0)
        {
            return false;
        }

        // NumberStyles.None allows digits only, so " 5", "+5" and values above int.MaxValue all
        // fail.
        if (!int.TryParse(
            inhalt[..trennstrich], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out jobId))
        {
            jobId = 0;
            return false;
        }

        string nachTrennstrich = inhalt[(trennstrich + 1)..];
        // "auftrag-7-.pdf" still parses, with the sender "Unbekannt".
        absender = nachTrennstrich.Length == 0 ? "Unbekannt" : nachTrennstrich;

        return true;
    }
}
