namespace Wellavik.PDFTools.Spooler.Services;

/// <summary>
/// Druckadresse, die der Spooler selbst meldet.
/// </summary>
/// <remarks>
/// Sie folgt dem Kopf der anfragenden Anfrage, nicht der Anlage des Rechners. Ein
/// Macintosh-Benutzer erreicht den Dienst unter <c>&lt;Rechner&gt;.local</c> und sieht
/// den Drucker unter dieser Adresse; er wird dann unter eben ihr vorgelegt und muss sich nicht
/// am Namen des Windows-Rechners orientieren.
/// </remarks>
public static class IppSelfUri
{
    /// <summary>Tragende Adresse ohne erkannten Kopf der Anfrage.</summary>
    public const string Rueckfall = "ipp://localhost:5199";

    /// <summary>Pfad des gemeinsamen Druckers.</summary>
    public const string Endpunkt = "/ipp/print";

    /// <summary>Adresse, unter der der aufrufende Rechner den Dienst erreicht.</summary>
    /// <param name="hostKopf">
    /// <c>Host</c>-Kopf der anfragenden Anfrage inklusive etwaigen Anschlusses. Leer
    /// oder ungültig fällt die Auskunft auf <see cref="Rueckfall"/> zurück.
    /// </param>
    public static string Base(string? hostKopf)
    {
        // Surrounding whitespace is trimmed before the check, so a padded header is still
        // accepted. A null header stays null and falls back.
        string? wert = hostKopf?.Trim();
        if (!IstBrauchbar(wert))
        {
            return Rueckfall;
        }

        return "ipp://" + wert;
    }

    /// <inheritdoc cref="Base(string?)"/>
    public static string PrinterUri(string? hostKopf) => Base(hostKopf) + Endpunkt;

    /// <summary>Besteht der Rechnerkopf ausschließlich aus Buchstaben, Ziffern und Zeichen für Namen, Adressen und Anschluss?</summary>
    private static bool IstBrauchbar(string? wert)
    {
        if (string.IsNullOrWhiteSpace(wert) || wert.Length > 255)
        {
            return false;
        }

        // Keine Anführungszeichen, Schrägstriche oder Steuerzeichen: die Adresse fließt in
        // Antworten und die Selbstauskunft des Dienstes.
        foreach (char c in wert)
        {
            // The colon and brackets admit a port and bracketed IPv6 literals such as "[::1]:631".
            // Any other character sends the caller to Rueckfall.
            bool erlaubt = char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or ':' or '[' or ']';
            if (!erlaubt)
            {
                return false;
            }
        }
        return true;
    }
}
