/*
 * Reads the spooler's environment settings and wires IPP printing into the ASP.NET Core host. From
 * these settings it builds an optional access policy and, if a port is set, adds a TLS listener.
 * ConfigureIppsIfRequested works on the builder, so it must run before the app is built.
 * MapIppEndpoints works on the built app and routes raw IPP posts to IppPrintServer.Handle, along
 * with the caller's IP and Host header. It also serves icons, German strings and a JSON status
 * view.
 */
using Wellavik.PDFTools.Printing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Security.Cryptography.X509Certificates;

namespace Wellavik.PDFTools.Spooler.Services;

/// <summary>Verdrahtung der IPP-Funktion im Spooler-Host: Endpunkte, optionaler TLS-Listener und Zugriffsregel.</summary>
public static class IppHostSetup
{
    /// <summary>Zugriffsregel aus der Spooler-Umgebung; ohne jede Vorgabe bleibt der Endpunkt offen.</summary>
    public static IppAccessPolicy.Options? AccessPolicyFromEnvironment()
    {
        string? listText = Environment.GetEnvironmentVariable("WELLAVIK_PDFTOOLS_IPP_ALLOWED_CIDRS");
        IReadOnlyList<string>? allowed = string.IsNullOrWhiteSpace(listText)
            ? null
            : listText.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries);

        // An unset or unparseable value, such as "abc", becomes null instead of throwing.
        long? maxJob = long.TryParse(Environment.GetEnvironmentVariable("WELLAVIK_PDFTOOLS_IPP_MAX_JOB_BYTES"), out long job) ? job : null;
        long? quotaBytes = long.TryParse(Environment.GetEnvironmentVariable("WELLAVIK_PDFTOOLS_IPP_QUOTA_BYTES"), out long bytes) ? bytes : null;
        int? quotaJobs = int.TryParse(Environment.GetEnvironmentVariable("WELLAVIK_PDFTOOLS_IPP_QUOTA_JOBS"), out int count) ? count : null;
        // "12" becomes a 12-hour window.
        TimeSpan? window = double.TryParse(Environment.GetEnvironmentVariable("WELLAVIK_PDFTOOLS_IPP_QUOTA_WINDOW_HOURS"), out double hours)
            ? TimeSpan.FromHours(hours)
            : null;

        // The window is not checked here, so a window set without any list or limit still returns
        // null and leaves the endpoint open.
        if (allowed is null && maxJob is null && quotaBytes is null && quotaJobs is null)
        {
            return null;
        }

        return new IppAccessPolicy.Options(allowed, maxJob, quotaBytes, quotaJobs, window);
    }

    /// <summary>Öffnet einen zweiten Kestrel-Listener mit TLS, sobald ein IPPS-Port angegeben ist.</summary>
    public static void ConfigureIppsIfRequested(WebApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        // A missing, non-numeric, zero or negative port adds no TLS listener.
        if (!int.TryParse(Environment.GetEnvironmentVariable("WELLAVIK_PDFTOOLS_IPPS_PORT"), out int port) || port <= 0)
        {
            return;
        }

        string? certificatePath = Environment.GetEnvironmentVariable("WELLAVIK_PDFTOOLS_TLS_CERT_PATH");
        string? certificatePassword = Environment.GetEnvironmentVariable("WELLAVIK_PDFTOOLS_TLS_CERT_PASSWORD");
        // Uses a self-signed certificate for the machine name when the path is unset or the file
        // does not exist.
        X509Certificate2 certificate = !string.IsNullOrWhiteSpace(certificatePath) && File.Exists(certificatePath)
            ? X509CertificateLoader.LoadPkcs12FromFile(certificatePath, certificatePassword)
            : IppTlsCertificate.CreateSelfSigned(Environment.MachineName);

        builder.WebHost.ConfigureKestrel(options => options.ListenAnyIP(port, listenOptions => listenOptions.UseHttps(certificate)));
    }

    /// <summary>Hängt die IPP-Endpunkte an die <see cref="WebApplication"/>.</summary>
    public static void MapIppEndpoints(WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);

        app.MapPost("/ipp/print", async (HttpRequest request, IppPrintServer server) =>
        {
            using MemoryStream buffer = new();
            // Handle takes a byte array, so the whole body is buffered in memory first.
            await request.Body.CopyToAsync(buffer).ConfigureAwait(false);
            string? remote = request.HttpContext.Connection.RemoteIpAddress?.ToString();
            // The Host header, including any port, is passed on so the reported printer URI
            // matches the name the client used.
            string? host = request.Host.HasValue ? request.Host.Value : null;
            byte[] response = server.Handle(buffer.ToArray(), remote, host);
            return Results.Bytes(response, "application/ipp");
        });

        // Sizes outside 1 to 1024 return 404.
        app.MapGet("/ipp/icons/{size:int}.png", (int size) =>
            size <= 0 || size > 1024 ? Results.NotFound() : Results.Bytes(PrinterIcon.Render(size), "image/png"));

        // Only "de", matched case-insensitively, is served; any other language returns 404.
        app.MapGet("/ipp/strings/{sprache}.strings", (string sprache, IppPrintServer server) =>
            string.Equals(sprache, "de", StringComparison.OrdinalIgnoreCase)
                ? Results.Text(PrinterStrings.Build(server.Service.Printer), "text/strings")
                : Results.NotFound());

        app.MapGet("/ipp/status", (IppPrintServer server) => Results.Json(new
        {
            printer = server.Service.Printer.Name,
            outputDirectory = server.OutputDirectory,
            jobs = server.Service.Queue.List().Select(job => new
            {
                job.JobId,
                job.JobName,
                state = job.State.ToString(),
                job.DocumentFormat,
            }).ToList(),
        }));
    }
}
