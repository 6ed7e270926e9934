namespace Wellavik.PDFTools.Spooler.Model;

/// <summary>
/// Ein Druckauftrag des Spoolers in der nach außen gemeldeten Sicht.
/// </summary>
/// <param name="JobId">Fortlaufende Nummer des Auftrags.</param>
/// <param name="Herkunft">Auftragsherkunft.</param>
/// <param name="GroesseBytes">Größe der Auftragsdatei.</param>
public sealed record SpoolerAuftrag(
    int JobId,
    string Absender,
    DateTimeOffset ErstelltAm,
    int Seitenzahl,
    long GroesseBytes,
    string Herkunft,
    string Nutzer);
