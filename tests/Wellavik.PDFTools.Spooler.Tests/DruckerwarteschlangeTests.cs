/*
 * End-to-end and direct tests of the spooler's job queue. In the first test, one job is printed
 * over IPP through the hosted app, then listed, downloaded, previewed, counted by the health
 * endpoint and deleted. The second test shows that job numbers continue from PDF files already in
 * the spool directory. Each test gets its own fresh temp directory, because xUnit builds a new
 * class instance per test.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Wellavik.PDFTools.Printing;
using Wellavik.PDFTools.Spooler.Model;
using Wellavik.PDFTools.Spooler.Services;

namespace Wellavik.PDFTools.Spooler.Tests;

public sealed class DruckerwarteschlangeTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public async Task PrintedJobIsListedDownloadedAndPickedUp()
    {
        // The variable is set before the factory starts the app, so its jobs land in _dir and the
        // file check after the delete can look there; environment variables are process-wide, not
        // per test.
        Environment.SetEnvironmentVariable("WELLAVIK_PDFTOOLS_PRINT_DIR", _dir);
        await using WebApplicationFactory<Program> factory = new();
        HttpClient client = factory.CreateClient();
        IppMessage print = IppPrintTests.Request(IppOperation.PrintJob,
            IppAttribute.Text(IppValueTag.NameWithoutLanguage, "requesting-user-name", "anna"));
        await client.PostAsync("/ipp/print", new ByteArrayContent(IppWriter.Write(print)));

        SpoolerAuftrag auftrag = Assert.Single((await client.GetFromJsonAsync<List<SpoolerAuftrag>>("/druckerwarteschlange"))!);
        // In an empty directory the first job gets id 1, and the page count of 1 comes from the
        // one-page test PDF.
        Assert.Equal((1, 1, "anna"), (auftrag.JobId, auftrag.Seitenzahl, auftrag.Nutzer));
        Assert.Equal(IppPrintTests.Pdf, await client.GetByteArrayAsync("/druckerwarteschlange/auftrag/1"));
        byte[] vorschau = await client.GetByteArrayAsync("/druckerwarteschlange/auftrag/1/vorschau");
        // Bytes 1 to 3 of every PNG file are the ASCII letters PNG; byte 0 is 0x89.
        Assert.Equal("PNG"u8.ToArray(), vorschau[1..4]);
        Assert.Equal(1, (await client.GetFromJsonAsync<SpoolerGesundheit>("/gesundheit"))!.Auftraege);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/druckerwarteschlange/auftrag/1")).StatusCode);
        // The directory must be empty afterwards, so deleting removes every file of the job, not
        // only the PDF.
        Assert.Empty(Directory.GetFiles(_dir));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/druckerwarteschlange/auftrag/1")).StatusCode);
        // A second delete finds nothing to remove, so it gets 404 rather than 204.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/druckerwarteschlange/auftrag/1")).StatusCode);
    }

    [Fact]
    public void NumberingContinuesAfterStoredJobs()
    {
        File.WriteAllBytes(Path.Combine(_dir, "auftrag-41-alt.pdf"), IppPrintTests.Pdf);

        // The server is built after the old file exists; the 41 in that file's name makes the next
        // id 42.
        IppMessage response = IppReader.Read(new IppPrintServer(_dir).Handle(IppWriter.Write(IppPrintTests.Request(IppOperation.PrintJob))));

        Assert.Equal(42, response.Find(IppDelimiterTag.JobAttributes, "job-id")!.AsInteger());
    }
}
