using System.Reflection;

namespace Wellavik.PDFTools.Spooler.Model;

/// <summary>
/// Gesundheitsmeldung des Spoolers.
/// </summary>
/// <param name="Dienst">Kennung der Software.</param>
/// <param name="Version">Angezeigte Fassung des Dienstes.</param>
/// <param name="Auftraege">Zahl der abgelegten, noch nicht abgeholten Aufträge.</param>
/// <param name="Ausgabeordner">Bezeichnung des Ausgabeordners.</param>
public sealed record SpoolerGesundheit(
    string Dienst,
    string Version,
    int Auftraege,
    string Ausgabeordner)
{
    /// <summary>
    /// Kennung des Dienstes.
    /// </summary>
    public const string Kennname = "wellavik-pdftools-spooler";

    /// <summary>
    /// Angezeigte Fassung einer Assembly.
    /// </summary>
    /// <remarks>
    /// Vorrang hat die Informationsfassung (ohne Build-Metadaten hinter „+"), dann die
    /// Dateifassung, dann die Assemblyversion; fehlt alles, „0.0.0".
    /// </remarks>
    public static string AngezeigteFassung(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        // Each source may be missing. A missing one arrives as null and passes on to the next
        // fallback.
        return AngezeigteFassung(
            assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version,
            assembly.GetName().Version?.ToString());
    }

    /// <summary>
    /// <see cref="AngezeigteFassung(Assembly)"/>, aber mit gesetzten Angaben.
    /// </summary>
    public static string AngezeigteFassung(string? informational, string? datei, string? bindung)
    {
        string? informationsfassung = Gehaltvoll(informational);
        if (informationsfassung is not null)
        {
            // Build-Metadaten hinter „+" abschneiden.
            int plusBeginn = informationsfassung.IndexOf('+');

            // "1.4.2+abc123" becomes "1.4.2". A value without "+" is returned trimmed but
            // otherwise unchanged.
            return plusBeginn < 0
                ? informationsfassung
                : informationsfassung[..plusBeginn];
        }

        // Whitespace-only values count as absent, so "  " falls through to the next source.
        return Gehaltvoll(datei) ?? Gehaltvoll(bindung) ?? "0.0.0";
    }

    /// <summary>
    /// Trims every value that is used, so " 2.0 " is reported as "2.0".
    /// </summary>
    private static string? Gehaltvoll(string? wert) =>
        string.IsNullOrWhiteSpace(wert) ? null : wert.Trim();
}
