namespace Wellavik.PDFTools.Spooler.Model;

/// <summary>
/// Wer einen Auftrag abgelegt hat: Adresse des Aufrufers und Nutzerangabe.
/// </summary>
/// <remarks>
/// Die Angaben liegen in einer Begleitdatei neben der Auftragsdatei. Fehlende Angaben
/// bedeuten „unbekannt".
/// </remarks>
public static class PrintSpoolOrigin
{
    private const string RemoteAddressKey = "remoteAddress";
    private const string RequestingUserKey = "requestingUserName";

    /// <summary>
    /// Name der Begleitdatei zur Auftragsdatei <paramref name="pdfFileName"/> – eigene Endung statt
    /// einer PDF-Endung, damit sie nicht als Auftrag gezählt wird.
    /// </summary>
    public static string SidecarFileName(string pdfFileName)
    {
        ArgumentNullException.ThrowIfNull(pdfFileName);

        // For example, "a.pdf" becomes "a.pdf.herkunft".
        return pdfFileName + ".herkunft";
    }

    /// <summary>
    /// Begleitdatei zu einem Auftrag: eine Zeile je Angabe im Schlüssel=Wert-Format; fehlende Angaben
    /// fehlen ganz.
    /// </summary>
    public static string Format(string? remoteAddress, string? requestingUserName)
    {
        List<string> lines = [];
        if (!string.IsNullOrEmpty(remoteAddress))
        {
            lines.Add(RemoteAddressKey + "=" + remoteAddress);
        }

        if (!string.IsNullOrEmpty(requestingUserName))
        {
            lines.Add(RequestingUserKey + "=" + requestingUserName);
        }

        // With neither value set the result is the empty string; Parse trims each line, so "\r\n"
        // endings also read back.
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Liest eine Begleitdatei; nicht belegte Angaben kommen als <see langword="null" /> zurück.
    /// </summary>
    public static void Parse(string content, out string? remoteAddress, out string? requestingUserName)
    {
        ArgumentNullException.ThrowIfNull(content);

        remoteAddress = null;
        requestingUserName = null;

        foreach (string zeile in content.Split('\n'))
        {
            string zuschnitt = zeile.Trim();
            int gleich = zuschnitt.IndexOf('=');
            // Skips lines without '=' and lines with an empty key; splitting at the first '='
            // keeps later ones in the value, so "a=b=c" gives value "b=c".
            if (gleich <= 0)
            {
                continue;
            }

            string schluessel = zuschnitt[..gleich];
            string wert = zuschnitt[(gleich + 1)..];
            // An empty value stays null, matching Format, which never writes empty values.
            if (wert.Length == 0)
            {
                continue;
            }

            // Keys match case-sensitively and unknown keys are ignored; if a key repeats, the last
            // line wins.
            if (string.Equals(schluessel, RemoteAddressKey, StringComparison.Ordinal))
            {
                remoteAddress = wert;
            }
            else if (string.Equals(schluessel, RequestingUserKey, StringComparison.Ordinal))
            {
                requestingUserName = wert;
            }
        }
    }
}
