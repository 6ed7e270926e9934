/*
 * Serves the print queue directly from the folder the print server fills. Jobs are "auftrag-*"
 * files whose names parse to a number and a sender, each optionally with a sidecar file holding
 * origin and user. Each call rescans the folder, so no state is kept between calls. Listing,
 * download, preview and delete all locate a job by its parsed number.
 */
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
        // Each listing reads every job file in full to count its pages.
        foreach ((string pfad, int jobId, string absender) in Dateien(ordner))
        {
            // Without a sidecar file both values stay null.
            string? herkunft = null, nutzer = null;
            string begleitdatei = PrintSpoolOrigin.SidecarFileName(pfad);
            if (File.Exists(begleitdatei))
            {
                PrintSpoolOrigin.Parse(File.ReadAllText(begleitdatei), out herkunft, out nutzer);
            }

            FileInfo datei = new(pfad);
            eintraege.Add(new PrintSpoolEntry(
                jobId, absender, datei.LastWriteTimeUtc, Conversion.GetPageCount(File.ReadAllBytes(pfad)),
                datei.Length, pfad, herkunft, nutzer));
        }

        // Sorts by job number, because directory enumeration order is not guaranteed.
        return eintraege.OrderBy(eintrag => eintrag.JobId).ToList();
    }

    /// <inheritdoc/>
    public byte[] Herunterladen(int jobId) => File.ReadAllBytes(Pfad(jobId));

    /// <inheritdoc/>
    public bool Loeschen(int jobId)
    {
        // When no file matches, FirstOrDefault yields the default tuple with a null path. When two
        // files share a number, only the first one enumerated is deleted.
        string? pfad = Dateien(ordner).FirstOrDefault(datei => datei.JobId == jobId).Pfad;
        if (pfad is null)
        {
            return false;
        }

        File.Delete(pfad);
        // Also removes the sidecar; File.Delete does not throw when that file does not exist.
        File.Delete(PrintSpoolOrigin.SidecarFileName(pfad));
        return true;
    }

    /// <inheritdoc/>
    public byte[] Vorschau(int jobId)
    {
        using MemoryStream png = new();
        // Renders only the first page, index 0. A missing job throws FileNotFoundException from
        // Pfad, which the endpoints turn into 404.
        Conversion.SavePng(png, Herunterladen(jobId), 0);
        return png.ToArray();
    }

    /// <summary>Die Auftragsdateien des Ordners mit Nummer und Absender.</summary>
    internal static IEnumerable<(string Pfad, int JobId, string Absender)> Dateien(string ordner) =>
        from pfad in Directory.EnumerateFiles(ordner, "auftrag-*")
        let gelesen = PrintSpoolFileName.TryParse(Path.GetFileName(pfad), out int jobId, out string absender)
            ? (pfad, jobId, absender)
            : default
        where gelesen.pfad is not null
        select gelesen;

    /// <summary>Pfad der Auftragsdatei zur Nummer; <see cref="FileNotFoundException"/>, wenn keine abgelegt ist.</summary>
    private string Pfad(int jobId) =>
        Dateien(ordner).FirstOrDefault(datei => datei.JobId == jobId).Pfad
        ?? throw new FileNotFoundException($"Kein Auftrag {jobId} abgelegt.");
}
