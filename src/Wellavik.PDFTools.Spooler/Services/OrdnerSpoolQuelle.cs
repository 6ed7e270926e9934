using PDFtoImage;
using Wellavik.PDFTools.Spooler.Model;

namespace Wellavik.PDFTools.Spooler.Services;

/// <summary>Auftragsablage im Ausgabeordner des Spoolers, wie <see cref="IppPrintServer"/> sie füllt.</summary>
public sealed class OrdnerSpoolQuelle(string ordner) : IPrintSpoolQuelle
{
    /// <inheritdoc/>
    public string Herkunftsbeschreibung => ordner;

    /// <inheritdoc/>
    public bool IstEntfernt => false;

    /// <inheritdoc/>
    public IReadOnlyList<PrintSpoolEntry> Auflisten()
    {
        List<PrintSpoolEntry> eintraege = [];
        foreach (string pfad in Directory.EnumerateFiles(ordner, "auftrag-*"))
        {
            string name = Path.GetFileName(pfad);
            if (!PrintSpoolFileName.TryParse(name, out int jobId, out string absender))
            {
                continue;
            }

            string? herkunft = null, nutzer = null;
            string begleitdatei = Path.Combine(ordner, PrintSpoolOrigin.SidecarFileName(name));
            if (File.Exists(begleitdatei))
            {
                PrintSpoolOrigin.Parse(File.ReadAllText(begleitdatei), out herkunft, out nutzer);
            }

            FileInfo datei = new(pfad);
            eintraege.Add(new PrintSpoolEntry(
                jobId, absender, datei.LastWriteTimeUtc, Conversion.GetPageCount(File.ReadAllBytes(pfad)),
                datei.Length, pfad, herkunft, nutzer));
        }

        return eintraege.OrderBy(eintrag => eintrag.JobId).ToList();
    }

    /// <inheritdoc/>
    public byte[] Herunterladen(int jobId) => File.ReadAllBytes(Pfad(jobId));

    /// <inheritdoc/>
    public bool Loeschen(int jobId)
    {
        string pfad;
        try
        {
            pfad = Pfad(jobId);
        }
        catch (FileNotFoundException)
        {
            return false;
        }

        File.Delete(pfad);
        File.Delete(PrintSpoolOrigin.SidecarFileName(pfad));
        return true;
    }

    /// <inheritdoc/>
    public byte[] Vorschau(int jobId)
    {
        using MemoryStream png = new();
        Conversion.SavePng(png, Herunterladen(jobId), 0);
        return png.ToArray();
    }

    /// <summary>Pfad der Auftragsdatei zur Nummer; <see cref="FileNotFoundException"/>, wenn keine abgelegt ist.</summary>
    private string Pfad(int jobId) =>
        Directory.EnumerateFiles(ordner, "auftrag-*").FirstOrDefault(pfad =>
            PrintSpoolFileName.TryParse(Path.GetFileName(pfad), out int nummer, out _) && nummer == jobId)
        ?? throw new FileNotFoundException($"Kein Auftrag {jobId} abgelegt.");
}
