namespace Wellavik.PDFTools.Spooler.Model;

/// <summary>
/// Auftragsablage, aus der der Spooler seine Aufträge liest.
/// </summary>
public interface IPrintSpoolQuelle
{
    /// <summary>
    /// Alle abgelegten Aufträge.
    /// </summary>
    IReadOnlyList<PrintSpoolEntry> Auflisten();

    /// <summary>
    /// Inhalt der Auftragsdatei.
    /// </summary>
    byte[] Herunterladen(int jobId);

    /// <summary>
    /// Entfernt einen Auftrag aus der Ablage.
    /// </summary>
    bool Loeschen(int jobId);

    /// <summary>
    /// Vorschaubild (PNG) des Auftrags.
    /// </summary>
    byte[] Vorschau(int jobId);

    /// <summary>Anzeige-Beschreibung der Ablage, z. B. der Dateipfad.</summary>
    string Herkunftsbeschreibung { get; }

    /// <summary>
    /// Ob die Ablage auf einem anderen Rechner liegt.
    /// </summary>
    bool IstEntfernt { get; }
}
