namespace Wellavik.PDFTools.Spooler.Model;

/// <summary>
/// Ein auf dem Spooler abgelegter, noch nicht abgeholter Druckauftrag.
/// </summary>
public sealed record PrintSpoolEntry(
    int JobId,
    // Wer gedruckt hat.
    string Absender,
    DateTimeOffset ErstelltAm,
    int Seitenzahl,
    // Größe der Auftragsdatei.
    long GroesseBytes,
    // Volle Pfadangabe der Auftragsdatei.
    string DateiPfad,
    // Auftragsherkunft aus der Begleitdatei, falls vorhanden.
    string? Herkunft = null,
    string? Nutzer = null);
