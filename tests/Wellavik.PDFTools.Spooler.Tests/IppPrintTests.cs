/*
 * Helpers and tests for the IPP print path. Request builds a message carrying the test PDF, and
 * the other test files reuse it. Some tests push its encoded bytes through IppPrintServer.Handle
 * and decode the reply. Others call IppPrintService.Handle directly and inspect its Queue. Covered
 * are file and sidecar naming, the job URI built from the host, malformed input and the service's
 * operation branches.
 */
using Wellavik.PDFTools.Printing;
using Wellavik.PDFTools.Spooler.Services;
using static Wellavik.PDFTools.Printing.IppOperation;

namespace Wellavik.PDFTools.Spooler.Tests;

public sealed class IppPrintTests
{
    // Kleinstes PDF mit einer Seite, das PDFium liest.
    internal static readonly byte[] Pdf = """
        %PDF-1.4
        1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj
        2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj
        3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 99 99]>>endobj
        trailer<</Root 1 0 R>>
        %%EOF
        """u8.ToArray();

    /// <summary>
    /// Charset and natural language are added first, in the order IPP requires, then printer-uri;
    /// extra attributes go after them, and the request id is always 7.
    /// </summary>
    internal static IppMessage Request(IppOperation operation, params IppAttribute[] extra)
    {
        IppMessage request = new() { Operation = operation, RequestId = 7, Data = Pdf };
        IppAttributeGroup group = request.AddGroup(IppDelimiterTag.OperationAttributes);
        group.Add(IppAttribute.Text(IppValueTag.Charset, "attributes-charset", "utf-8"));
        group.Add(IppAttribute.Text(IppValueTag.NaturalLanguage, "attributes-natural-language", "de"));
        group.Add(IppAttribute.Text(IppValueTag.Uri, "printer-uri", "ipp://drucker/ipp/print"));
        group.Attributes.AddRange(extra);
        return request;
    }

    private static IppAttribute JobId(int id) => new("job-id", IppValue.Of(id));

    [Fact]
    public void PrintJobLandsWithSidecar()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        IppMessage request = Request(PrintJob,
            IppAttribute.Text(IppValueTag.NameWithoutLanguage, "requesting-user-name", "anna"),
            IppAttribute.Text(IppValueTag.NameWithoutLanguage, "job-name", "brief"));

        // The third argument is the host the client used, and it becomes the authority of the
        // returned job-uri.
        IppMessage response = IppReader.Read(new IppPrintServer(dir).Handle(IppWriter.Write(request), "10.0.0.5", "mac.local:5199"));

        Assert.Equal(IppStatus.SuccessfulOk, response.Status);
        Assert.Equal("ipp://mac.local:5199/ipp/print?job-id=1", response.Find(IppDelimiterTag.JobAttributes, "job-uri")?.AsString());
        // The file name joins the job id and the job-name, here 1 and brief.
        string file = Path.Combine(dir, "auftrag-1-brief.pdf");
        Assert.Equal(Pdf, File.ReadAllBytes(file));
        // The sidecar beside the PDF records the origin as key=value lines joined by a newline,
        // with no trailing newline.
        Assert.Equal("remoteAddress=10.0.0.5\nrequestingUserName=anna", File.ReadAllText(file + ".herkunft"));
    }

    [Fact]
    public void TruncatedRequestIsBadRequest()
    {
        // Cutting off the document plus three bytes removes the end-of-attributes tag and the last
        // two bytes of the printer-uri value, so the message ends inside an attribute.
        byte[] bytes = IppWriter.Write(Request(GetPrinterAttributes))[..^(Pdf.Length + 3)];

        IppMessage response = IppReader.Read(new IppPrintServer(Directory.CreateTempSubdirectory().FullName).Handle(bytes));

        Assert.Equal(IppStatus.ClientErrorBadRequest, response.Status);
    }

    [Fact]
    public void ServiceBranches()
    {
        IppPrintService service = new(IppPrinterAttributes.Default("ipp://drucker/ipp/print"));
        IppStatus Status(IppMessage request) => service.Handle(request, "10.0.0.5").Status;
        // Create-Job here passes a null address, which the bare service accepts; the new job id is
        // read back from the job attributes.
        int Create() => service.Handle(Request(CreateJob), null).Find(IppDelimiterTag.JobAttributes, "job-id")!.AsInteger()!.Value;

        // Any document-format other than PDF, here image/png, is refused with its own status.
        Assert.Equal(IppStatus.ClientErrorDocumentFormatNotSupported,
            Status(Request(PrintJob, IppAttribute.Text(IppValueTag.MimeMediaType, "document-format", "image/png"))));
        // No job 42 was ever created, so the lookup answers not-found.
        Assert.Equal(IppStatus.ClientErrorNotFound, Status(Request(GetJobAttributes, JobId(42))));

        int sent = Create();
        // Setting last-document to true closes the job: it turns Completed and holds the PDF that
        // was sent.
        Assert.Equal(IppStatus.SuccessfulOk, Status(Request(SendDocument, JobId(sent), new("last-document", IppValue.Of(true)))));
        Assert.Equal(IppJobState.Completed, service.Queue.Find(sent)!.State);
        Assert.Equal(Pdf, service.Queue.Find(sent)!.Document.ToArray());

        int canceled = Create();
        Assert.Equal(IppStatus.SuccessfulOk, Status(Request(CancelJob, JobId(canceled))));
        Assert.Equal(IppJobState.Canceled, service.Queue.Find(canceled)!.State);
    }
}
