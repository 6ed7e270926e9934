using System.Text.Json;
using Wellavik.PDFTools.Printing;
using Wellavik.PDFTools.Spooler.Model;

namespace Wellavik.PDFTools.Spooler.Services;

/// <summary>
/// Takes raw IPP requests, applies the optional access policy, and writes completed jobs as
/// "auftrag-&lt;id&gt;-&lt;name&gt;.pdf" into the output directory.
/// </summary>
public sealed class IppPrintServer
{
    private readonly IppPrintService _service;
    private readonly string _outputDirectory;
    private readonly IppAccessPolicy.Options? _accessPolicy;
    /// <summary>
    /// Usage history per remote address, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, List<IppAccessPolicy.UsageRecord>> _usage = new(StringComparer.Ordinal);
    private readonly object _usageLock = new();

    /// <summary>Druckadressen je aufrufendem Rechner, damit jeder sich selbst sieht.</summary>
    private readonly Dictionary<string, IppPrintService> _byAdresse = new(StringComparer.Ordinal);
    private readonly object _serviceLock = new();
    private const string OrdnerName = "ipp-druckauftraege";
    private const string UsageFileName = "zugangs-kontingent.json";

    /// <summary>
    /// An explicit directory wins and is returned as given. A missing or relative
    /// LocalApplicationData falls back to the temp path, e.g.
    /// "&lt;temp&gt;/Wellavik.PDFTools/ipp-druckauftraege".
    /// </summary>
    internal static string ResolveOutputDirectory(string? localApplicationData, string tempPath, string? explicitDirectory)
    {
        if (!string.IsNullOrWhiteSpace(explicitDirectory))
        {
            return explicitDirectory;
        }

        string root = !string.IsNullOrWhiteSpace(localApplicationData) && Path.IsPathRooted(localApplicationData)
            ? localApplicationData
            : tempPath;
        return Path.Combine(root, "Wellavik.PDFTools", OrdnerName);
    }

    public static string DefaultOutputDirectory() =>
        ResolveOutputDirectory(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Path.GetTempPath(),
            Environment.GetEnvironmentVariable("WELLAVIK_PDFTOOLS_PRINT_DIR"));

    public IppPrintServer()
        : this(DefaultOutputDirectory())
    {
    }

    public IppPrintServer(string outputDirectory)
        : this(outputDirectory, null)
    {
    }

    public IppPrintServer(string outputDirectory, IppAccessPolicy.Options? accessPolicy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        _accessPolicy = accessPolicy;
        _outputDirectory = outputDirectory;
        // The directory must exist before existing jobs are counted and the usage file is read.
        Directory.CreateDirectory(_outputDirectory);
        _service = new IppPrintService(IppPrinterAttributes.Default(IppSelfUri.PrinterUri(null)), new IppJobQueue(HoechsteAbgelegteNummer()));
        // LoadUsage reads _accessPolicy, so it must run after that field is set.
        LoadUsage();
    }

    /// <summary>Höchste Nummer der abgelegten, nicht abgeholten Aufträge: nach einem Neustart zählt die Warteschlange dahinter weiter.</summary>
    private int HoechsteAbgelegteNummer() =>
        OrdnerSpoolQuelle.Dateien(_outputDirectory).Select(datei => datei.JobId).DefaultIfEmpty(0).Max();

    public string OutputDirectory => _outputDirectory;

    public IppPrintService Service => _service;

    /// <param name="requestBytes">Rohe IPP-Anfrage des Dialogprogramms.</param>
    /// <returns>Rohe IPP-Antwort, die der Spooler zurückgibt.</returns>
    public byte[] Handle(byte[] requestBytes) => Handle(requestBytes, null);

    /// <param name="remoteIp">
    /// Rechneradresse des anfragenden Windows-Rechners, sofern der Endpunkt aus dem Netz
    /// erreichbar ist. Sie beantwortet die Frage <c>printer-current-client-info</c> des
    /// Dialogprogramms: wer drucken möchte, maßt sich seine Adresse nicht selbst an.
    /// </param>
    public byte[] Handle(byte[] requestBytes, string? remoteIp) =>
        Handle(requestBytes, remoteIp, null);

    /// <summary>
    /// Druckadresse dem Kopf der Anfrage folgend.
    /// </summary>
    /// <remarks>
    /// Ein Macintosh-Benutzer erreicht den Spooler über einen anderen Namen, als die
    /// Fenster-Benutzer ihn ansprechen: <c>Benutzer-PC.local</c> statt des Rechnernamens. Die
    /// Druckadresse löst sich aus dem, worunter die anfragende Stelle den Endpunkt erreicht,
    /// und jeder sieht den Drucker unter genau dieser Adresse. Druckt er anschließend,
    /// erkennt der Dienst die Adresse der Anfrage unter derselben.
    /// </remarks>
    public byte[] Handle(byte[] requestBytes, string? remoteIp, string? hostKopf)
    {
        IppMessage request;
        try
        {
            request = IppReader.Read(requestBytes);
        }
        catch (IppProtocolException)
        {
            // No request could be read, so the answer carries request id 0.
            return IppWriter.Write(BadRequestResponse());
        }

        // Zugriff vor dem Verfahren prüfen: ein abgelehnter Druckauftrag verbraucht
        // weder Kontingent noch Papier.
        if (request.Operation is IppOperation.PrintJob or IppOperation.SendDocument
            && _accessPolicy is { } policy)
        {
            // The size checked is the document data of this request alone. Only Print-Job and
            // Send-Document are checked; every other operation passes without a policy check.
            IppAccessPolicy.Decision decision = Pruefe(policy, remoteIp, request.Data.Length);
            if (!decision.Allowed)
            {
                return IppWriter.Write(DeniedResponse(request, decision));
            }
        }

        IppMessage response = FuerAdresse(hostKopf).Handle(request, remoteIp);
        if (request.Operation is IppOperation.PrintJob or IppOperation.SendDocument)
        {
            // Looks up the job by the job-id in the response. The job must therefore be in the
            // shared queue.
            SaveIfCompleted(response);
        }

        return IppWriter.Write(response);
    }

    /// <summary>Dienst zur Druckadresse aus dem Rechnerkopf der Anfrage; ohne brauchbaren Kopf der Standarddienst.</summary>
    private IppPrintService FuerAdresse(string? hostKopf)
    {
        string uri = IppSelfUri.PrinterUri(hostKopf);
        // A Host header that yields the default URI reuses the default service. Every other URI
        // gets its own service.
        if (string.Equals(uri, _service.Printer.Uri, StringComparison.Ordinal))
        {
            return _service;
        }

        // Locked so that two concurrent first requests for one host create only one service. Every
        // service shares _service.Queue, which keeps job ids unique and lets SaveIfCompleted find
        // the job.
        lock (_serviceLock)
        {
            if (!_byAdresse.TryGetValue(uri, out IppPrintService? eigener))
            {
                eigener = new IppPrintService(IppPrinterAttributes.Default(uri), _service.Queue);
                _byAdresse[uri] = eigener;
            }
            return eigener;
        }
    }

    /// <summary>
    /// Absender der Anfrage dem Kontingent gegenüberstellen (auch dann, wenn die Annahme
    /// gleich darauf scheitert: der Versuch zählt, wie bei jeden anderen Dienst).
    /// </summary>
    private IppAccessPolicy.Decision Pruefe(IppAccessPolicy.Options regel, string? remoteIp, long groesse)
    {
        // Requests without a remote address share one history.
        string key = remoteIp ?? string.Empty;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        lock (_usageLock)
        {
            if (!_usage.TryGetValue(key, out List<IppAccessPolicy.UsageRecord>? history))
            {
                history = [];
                _usage[key] = history;
            }

            // Only allowed attempts are recorded. They count even if the job fails later; denied
            // attempts never enter the history.
            IppAccessPolicy.Decision decision = IppAccessPolicy.Evaluate(regel, remoteIp, groesse, history, now);
            if (decision.Allowed)
            {
                history.Add(new IppAccessPolicy.UsageRecord(groesse, now));
                // Runs while _usageLock is held. SaveUsage takes the same lock again, which
                // Monitor allows on the same thread. The file is rewritten on every allowed job.
                SaveUsage();
            }
            return decision;
        }
    }

    /// <summary>
    /// Protokoll der zuletzt gelesenen Verbräuche laden; ohne dieses Protokoll
    /// lebt sonst nach jedem Neustart der Vorrat der Rechner wieder auf.
    /// </summary>
    private void LoadUsage()
    {
        // Without a policy the file is never read. Pruefe only runs with a policy, so it is never
        // written either.
        if (_accessPolicy is null)
        {
            return;
        }

        string path = Path.Combine(_outputDirectory, UsageFileName);
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            string json = File.ReadAllText(path);
            Dictionary<string, List<IppAccessPolicy.UsageRecord>>? loaded =
                JsonSerializer.Deserialize<Dictionary<string, List<IppAccessPolicy.UsageRecord>>>(json);
            if (loaded is null)
            {
                return;
            }

            lock (_usageLock)
            {
                foreach ((string key, List<IppAccessPolicy.UsageRecord> history) in loaded)
                {
                    // A loaded history replaces any in-memory history under the same key.
                    _usage[key] = history;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Ein beschädigtes Protokoll bremst den Dienst nicht; das Kontingent beginnt neu.
        }
    }

    private void SaveUsage()
    {
        try
        {
            Dictionary<string, List<IppAccessPolicy.UsageRecord>> snapshot;
            lock (_usageLock)
            {
                // The lists are copied so that serialisation never walks a list another thread is
                // adding to.
                snapshot = _usage.ToDictionary(kv => kv.Key, kv => new List<IppAccessPolicy.UsageRecord>(kv.Value));
            }
            string json = JsonSerializer.Serialize(snapshot);
            File.WriteAllText(Path.Combine(_outputDirectory, UsageFileName), json);
        }
        catch (IOException)
        {
            // Das Protokoll ist Hilfsmittel; seine Vergänglichkeit kostet höchstens Kontingent.
        }
    }

    /// <summary>IPP-Antwort zur abgelehnten Annahme je nach Ursache.</summary>
    private static IppMessage DeniedResponse(IppMessage request, IppAccessPolicy.Decision decision)
    {
        // An exceeded quota answers request-entity-too-large. Every other cause answers
        // not-authorized.
        IppStatus status = decision.Cause == DenyReason.QuotaExceeded
            ? IppStatus.ClientErrorRequestEntityTooLarge
            : IppStatus.ClientErrorNotAuthorized;
        IppMessage response = IppMessage.Response(status, request);
        IppAttributeGroup operationGroup = response.AddGroup(IppDelimiterTag.OperationAttributes);
        // attributes-charset and attributes-natural-language come first, in this order, as IPP
        // requires in every response.
        operationGroup.Add(IppAttribute.Text(
            IppValueTag.Charset,
            "attributes-charset",
            "utf-8"));
        operationGroup.Add(IppAttribute.Text(
            IppValueTag.NaturalLanguage,
            "attributes-natural-language",
            "de"));
        operationGroup.Add(IppAttribute.Text(IppValueTag.TextWithoutLanguage, "status-message", decision.Reason));
        return response;
    }

    private void SaveIfCompleted(IppMessage response)
    {
        // Responses without a job-id, such as failed requests, write nothing.
        int? jobId = response.Find(IppDelimiterTag.JobAttributes, "job-id")?.AsInteger();
        if (jobId is null)
        {
            return;
        }

        IppJob? job = _service.Queue.Find(jobId.Value);
        // Only completed jobs are written. A job still waiting for documents is written once a
        // later Send-Document completes it.
        if (job is null || job.State != IppJobState.Completed)
        {
            return;
        }

        // The name follows the pattern PrintSpoolFileName parses: job 7 named "Rechnung" becomes
        // "auftrag-7-Rechnung.pdf".
        string fileName = $"auftrag-{job.JobId}-{SanitizeFileName(job.JobName)}.pdf";
        File.WriteAllBytes(Path.Combine(_outputDirectory, fileName), job.Document.ToArray());

        string origin = PrintSpoolOrigin.Format(job.RemoteAddress, job.RequestingUserName);
        if (origin.Length > 0)
        {
            // The origin sidecar is written only when there is something to record.
            File.WriteAllText(Path.Combine(_outputDirectory, PrintSpoolOrigin.SidecarFileName(fileName)), origin);
        }
    }

    private static string SanitizeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes "_", so "a/b" becomes "a_b". An empty name becomes
        // "druckauftrag".
        string sanitized = new(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return sanitized.Length == 0 ? "druckauftrag" : sanitized;
    }

    private static IppMessage BadRequestResponse()
    {
        IppMessage response = IppMessage.Response(IppStatus.ClientErrorBadRequest, 0);
        IppAttributeGroup operationGroup = response.AddGroup(IppDelimiterTag.OperationAttributes);
        operationGroup.Add(IppAttribute.Text(
            IppValueTag.Charset,
            "attributes-charset",
            "utf-8"));
        operationGroup.Add(IppAttribute.Text(
            IppValueTag.NaturalLanguage,
            "attributes-natural-language",
            "de"));
        return response;
    }
}
