/*
 * Hosts the spooler as a minimal web app. Kestrel listens over HTTP on all addresses, and IPPS is
 * added when requested. One IppPrintServer writes jobs to its output folder, while the queue and
 * health endpoints read that same folder through OrdnerSpoolQuelle; an mDNS advertiser runs
 * alongside as a hosted service.
 */
using Wellavik.PDFTools.Spooler.Model;
using Wellavik.PDFTools.Spooler.Services;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);

// HTTP auf allen Adressen, am Anschluss von IppSelfUri.Rueckfall oder dem aus WELLAVIK_PDFTOOLS_HTTP_PORT.
// Im Code, weil Kestrel --urls verwirft, sobald der IPPS-Listener hinzukommt.
int httpPort = int.TryParse(Environment.GetEnvironmentVariable("WELLAVIK_PDFTOOLS_HTTP_PORT"), out int port)
    ? port
    : new Uri(IppSelfUri.Rueckfall).Port;
// A port variable that is missing or not a number falls back to the port of the
// IppSelfUri.Rueckfall address.
builder.WebHost.ConfigureKestrel(options => options.ListenAnyIP(httpPort));
// Runs after the HTTP listener is set up, so the IPPS listener is added alongside it.
IppHostSetup.ConfigureIppsIfRequested(builder);

IppPrintServer server = new(IppPrintServer.DefaultOutputDirectory(), IppHostSetup.AccessPolicyFromEnvironment());
builder.Services.AddSingleton(server);
// The spool source reads the directory the server writes, so jobs printed over IPP show up in the
// queue endpoints.
builder.Services.AddSingleton<IPrintSpoolQuelle>(new OrdnerSpoolQuelle(server.OutputDirectory));
builder.Services.AddHostedService<MdnsAdvertiser>();

WebApplication app = builder.Build();
IppHostSetup.MapIppEndpoints(app);

// When a job has no recorded origin or user, the missing value is reported as "Unbekannt".
app.MapGet("/druckerwarteschlange", (IPrintSpoolQuelle quelle) => quelle.Auflisten()
    .Select(e => new SpoolerAuftrag(e.JobId, e.Absender, e.ErstelltAm, e.Seitenzahl, e.GroesseBytes, e.Herkunft ?? "Unbekannt", e.Nutzer ?? "Unbekannt")));
app.MapGet("/druckerwarteschlange/auftrag/{jobId:int}", (int jobId, IPrintSpoolQuelle quelle) =>
    Abgelegt(() => Results.File(quelle.Herunterladen(jobId), "application/pdf")));
app.MapGet("/druckerwarteschlange/auftrag/{jobId:int}/vorschau", (int jobId, IPrintSpoolQuelle quelle) =>
    Abgelegt(() => Results.File(quelle.Vorschau(jobId), "image/png")));
// Returns 204 when a job file was removed and 404 when no job carries that number.
app.MapDelete("/druckerwarteschlange/auftrag/{jobId:int}", (int jobId, IPrintSpoolQuelle quelle) =>
    quelle.Loeschen(jobId) ? Results.NoContent() : Results.NotFound());
// The job count comes from a full listing, which reads every stored PDF.
app.MapGet("/gesundheit", (IPrintSpoolQuelle quelle) => new SpoolerGesundheit(
    SpoolerGesundheit.Kennname,
    SpoolerGesundheit.AngezeigteFassung(typeof(Program).Assembly),
    quelle.Auflisten().Count,
    quelle.Herkunftsbeschreibung));

app.Run();

// Antwort zu einem abgelegten Auftrag; 404, wenn unter der Nummer keiner liegt.
static IResult Abgelegt(Func<IResult> antwort)
{
    // Only FileNotFoundException is turned into 404; any other failure propagates.
    try
    {
        return antwort();
    }
    catch (FileNotFoundException)
    {
        return Results.NotFound();
    }
}
