/*
 * Handles IPP requests for a virtual PDF printer whose jobs end up only as in-memory documents.
 * Handle creates the response and its operation group, and Process fills in the status. Process
 * checks the required operation attributes and the document format first. It answers Validate-Job,
 * Get-Printer-Attributes and Get-Jobs directly. For the other job operations it either creates a
 * job in the shared IppJobQueue or looks one up, then acts on it while holding a lock on that job.
 * Jobs are numbered through an interlocked counter and stored in a concurrent dictionary keyed by
 * number.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using static Wellavik.PDFTools.Printing.IppJobState;
using static Wellavik.PDFTools.Printing.IppOperation;
using static Wellavik.PDFTools.Printing.IppStatus;
using static Wellavik.PDFTools.Printing.IppValueTag;

namespace Wellavik.PDFTools.Printing;

/// <summary>Auftragszustände (RFC 8011).</summary>
public enum IppJobState { Pending = 3, PendingHeld, Processing, ProcessingStopped, Canceled, Aborted, Completed }

/// <summary>Ein Druckauftrag der virtuellen Warteschlange.</summary>
public sealed class IppJob(int jobId, string jobName, string? remoteAddress, string? requestingUserName)
{
    /// <summary>Auftragsnummer.</summary>
    public int JobId { get; } = jobId;

    /// <summary>Name des Auftrags.</summary>
    public string JobName { get; } = jobName;

    /// <summary>Adresse des Aufrufers.</summary>
    public string? RemoteAddress { get; } = remoteAddress;

    /// <summary>Genannter Benutzer (requesting-user-name).</summary>
    public string? RequestingUserName { get; } = requestingUserName;

    /// <summary>Zustand des Auftrags.</summary>
    public IppJobState State { get; set; } = Pending;

    /// <summary>Dokumentformat (nur PDF).</summary>
    public string DocumentFormat => "application/pdf";

    /// <summary>Bisher empfangenes Dokument.</summary>
    public MemoryStream Document { get; } = new();
}

/// <summary>Threadsichere Auftragsliste mit fortlaufender Nummerierung.</summary>
/// <param name="letzteNummer">Höchste schon vergebene Nummer.</param>
public sealed class IppJobQueue(int letzteNummer = 0)
{
    /// <summary>
    /// Keyed by JobId, so Find and List never need their own locking.
    /// </summary>
    private readonly ConcurrentDictionary<int, IppJob> _jobs = new();
    /// <summary>
    /// Last number handed out; the next job gets one more, e.g. letzteNummer 41 gives job 42 first.
    /// </summary>
    private int _letzte = letzteNummer;

    /// <summary>Legt einen neuen Auftrag an.</summary>
    public IppJob Add(string jobName, string? remoteAddress, string? requestingUserName)
    {
        // Interlocked.Increment keeps numbers unique when requests arrive concurrently; the job is
        // visible through Find only after this line stores it.
        IppJob job = new(Interlocked.Increment(ref _letzte), jobName, remoteAddress, requestingUserName);
        _jobs[job.JobId] = job;
        return job;
    }

    /// <summary>Alle Aufträge nach Nummer.</summary>
    public IReadOnlyList<IppJob> List() => [.. _jobs.Values.OrderBy(j => j.JobId)];

    /// <summary>Auftrag zur Nummer oder null.</summary>
    public IppJob? Find(int id) => _jobs.GetValueOrDefault(id);
}

/// <summary>IPP-Dienst des virtuellen PDF-Druckers unter einer Adresse (RFC 8011).</summary>
public sealed class IppPrintService(IppPrinterAttributes printer, IppJobQueue queue)
{
    /// <summary>
    /// Captured once per process, so printer-up-time counts seconds since this type was
    /// initialised.
    /// </summary>
    private static readonly long Start = Environment.TickCount64;
    /// <summary>
    /// The reduced attribute set returned after Print-Job, Create-Job and Send-Document.
    /// </summary>
    private static readonly HashSet<string> JobResponse = ["job-id", "job-uri", "job-state", "job-state-reasons"];

    /// <summary>Dienst mit eigener Auftragsliste.</summary>
    public IppPrintService(IppPrinterAttributes printer)
        : this(printer, new IppJobQueue())
    {
    }

    /// <summary>Druckerattribute.</summary>
    public IppPrinterAttributes Printer => printer;

    /// <summary>Auftragsliste.</summary>
    public IppJobQueue Queue => queue;

    /// <summary>Beantwortet die Anfrage des Aufrufers <paramref name="remoteIp"/>.</summary>
    public IppMessage Handle(IppMessage request, string? remoteIp)
    {
        // Echoes the request's version and request-id; the status is a placeholder until Process
        // returns.
        IppMessage response = IppMessage.Response(SuccessfulOk, request);
        // The operation group is added before Process runs, so it precedes any printer or job
        // groups in the response.
        IppAttributeGroup operation = response.AddGroup(IppDelimiterTag.OperationAttributes);
        operation.Add(IppAttribute.Text(Charset, "attributes-charset", "utf-8"));
        operation.Add(IppAttribute.Text(NaturalLanguage, "attributes-natural-language", "de"));
        response.Status = Process(request, response, remoteIp);
        return response;
    }

    private IppStatus Process(IppMessage request, IppMessage response, string? remoteIp)
    {
        IppAttribute? Op(string name) => request.Find(IppDelimiterTag.OperationAttributes, name);
        // Null when the client asked for nothing; each operation then falls back to its own
        // default set.
        HashSet<string>? requested = Op("requested-attributes")?.Values.Select(v => v.AsString()).ToHashSet();
        IppOperation operation = request.Operation;
        // A request with no charset, no language, or neither printer-uri nor job-uri is rejected
        // before any operation-specific work.
        if (Op("attributes-charset") is null || Op("attributes-natural-language") is null || (Op("printer-uri") ?? Op("job-uri")) is null)
        {
            return ClientErrorBadRequest;
        }

        // Octet-Stream und fehlende Angabe gelten als PDF.
        if (Op("document-format")?.AsString() is not (null or "application/pdf" or "application/octet-stream"))
        {
            return ClientErrorDocumentFormatNotSupported;
        }

        switch (operation)
        {
            case ValidateJob:
                return SuccessfulOk;
            case GetPrinterAttributes:
                IppAttributeGroup group = response.AddGroup(IppDelimiterTag.PrinterAttributes);
                // Filtered through Wanted, which accepts "all", an exact name, or a group name.
                // Up-time adds 1 so it is never 0, e.g. 2.7 s elapsed gives 2 + 1 = 3. Queued jobs
                // are those still below Canceled.
                group.Attributes.AddRange(printer.Attributes.Concat(
                [
                    new("printer-up-time", IppValue.Of((int)((Environment.TickCount64 - Start) / 1000) + 1)),
                    new("queued-job-count", IppValue.Of(queue.List().Count(j => j.State < Canceled))),
                ]).Where(a => Wanted(a.Name, requested ?? ["all"])));

                // Nur auf ausdrückliche Frage: die Adresse des Aufrufers.
                if (requested?.Contains("printer-current-client-info") == true && remoteIp is not null)
                {
                    // Added only on explicit request; "all" alone does not include it.
                    group.Add(IppAttribute.Text(TextWithoutLanguage, "printer-current-client-info", remoteIp));
                }
                return SuccessfulOk;
            case GetJobs:
                string which = Op("which-jobs")?.AsString() ?? "not-completed";
                // Comparison binds before equality. "completed" selects jobs at Canceled or later.
                // Any other value, including the default "not-completed", selects jobs below
                // Canceled.
                foreach (IppJob j in queue.List().Where(j => which == "all" || j.State >= Canceled == (which == "completed")))
                {
                    AddJob(response, j, requested ?? ["job-id", "job-uri"]);
                }
                return SuccessfulOk;
            // Catches codes outside the supported set, such as raw values not named in
            // IppOperation.
            case not (PrintJob or CreateJob or SendDocument or CancelJob or GetJobAttributes):
                return ServerErrorOperationNotSupported;
        }

        IppAttribute? last = Op("last-document");
        // Only these two operations create a job; a missing job-name becomes "druckauftrag".
        IppJob? job = operation is PrintJob or CreateJob
            ? queue.Add(Op("job-name")?.AsString() ?? "druckauftrag", remoteIp, Op("requesting-user-name")?.AsString())
            : null;
        if (job is null)
        {
            // job-id oder die Nummer der eigenen job-uri (…/ipp/print?job-id=7).
            string uri = Op("job-uri")?.AsString() ?? "";
            // An explicit job-id wins, but AsInteger yields null unless its first value is 4
            // bytes. Otherwise the text after the last '=' is parsed: "…/ipp/print?job-id=7" gives
            // 7, while a URI without '=' is parsed whole and fails.
            int? id = Op("job-id")?.AsInteger() ?? (int.TryParse(uri[(uri.LastIndexOf('=') + 1)..], out int n) ? n : null);
            // Send-Document must say whether it carries the last document.
            if (id is null || operation == SendDocument && last is null)
            {
                return ClientErrorBadRequest;
            }

            if ((job = queue.Find(id.Value)) is null)
            {
                return ClientErrorNotFound;
            }
        }

        // Serialises concurrent requests on the same job, so the state check, cancellation and
        // document append cannot interleave.
        lock (job)
        {
            if (operation == GetJobAttributes)
            {
                AddJob(response, job, requested ?? ["all"]);
                return SuccessfulOk;
            }

            // Canceled, Aborted and Completed are final: no cancelling and no more data.
            if (job.State >= Canceled)
            {
                return ClientErrorNotPossible;
            }

            if (operation == CancelJob)
            {
                job.State = Canceled;
                return SuccessfulOk;
            }

            // Virtueller Drucker: mit dem letzten Dokument ist der Auftrag erledigt.
            job.Document.Write(operation == CreateJob ? [] : request.Data);
            // Print-Job finishes at once. Send-Document finishes only when the first last-document
            // value is the single byte 1, i.e. boolean true.
            if (operation == PrintJob || last?.Values[0].Bytes is [1])
            {
                job.State = Completed;
            }
            AddJob(response, job, JobResponse);
            return SuccessfulOk;
        }
    }

    // Auftragsgruppe mit den erfragten Attributen.
    private void AddJob(IppMessage response, IppJob job, HashSet<string> requested)
    {
        // The job-uri is printer.Uri plus "?job-id=N", the form that the number parsing above
        // reads back. Aborted and every other unlisted state report job-incoming.
        IppAttribute[] all =
        [
            new("job-id", IppValue.Of(job.JobId)),
            IppAttribute.Text(IppValueTag.Uri, "job-uri", $"{printer.Uri}?job-id={job.JobId}"),
            new("job-state", IppValue.Of((int)job.State, IppValueTag.Enum)),
            IppAttribute.Text(Keyword, "job-state-reasons", job.State switch
            {
                Completed => "job-completed-successfully",
                Canceled => "job-canceled-by-user",
                _ => "job-incoming",
            }),
            IppAttribute.Text(IppValueTag.Uri, "job-printer-uri", printer.Uri),
            IppAttribute.Text(NameWithoutLanguage, "job-name", job.JobName),
            IppAttribute.Text(NameWithoutLanguage, "job-originating-user-name", job.RequestingUserName ?? "anonymous"),
        ];
        // Each call adds its own JobAttributes group, so Get-Jobs returns one group per listed
        // job.
        response.AddGroup(IppDelimiterTag.JobAttributes).Attributes.AddRange(all.Where(a => Wanted(a.Name, requested)));
    }

    // Per Name oder Gruppe (all, job-template, …-description) erfragt?
    private static bool Wanted(string name, HashSet<string> requested) =>
        requested.Contains("all") || requested.Contains(name) || requested.Contains(
            name.StartsWith("job-") ? "job-description"
            : Regex.IsMatch(name, "^(copies|finishings|media|sides|print-|printer-resolution)") ? "job-template" : "printer-description");
}
