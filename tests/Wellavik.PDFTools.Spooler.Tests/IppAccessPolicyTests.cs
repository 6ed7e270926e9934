/*
 * Tests the access rules an IppPrintServer applies from IppAccessPolicy.Options: allowed networks
 * checked against the caller's address, a per-document size limit, and per-address job and byte
 * quotas. Requests go through Handle together with a remote address. A refused request comes back
 * as an IPP status code and leaves no PDF behind.
 */
using Wellavik.PDFTools.Printing;
using Wellavik.PDFTools.Spooler.Services;
using static Wellavik.PDFTools.Printing.IppStatus;

namespace Wellavik.PDFTools.Spooler.Tests;

public sealed class IppAccessPolicyTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    private static IppMessage Print(IppPrintServer server, string? remoteIp) =>
        IppReader.Read(server.Handle(IppWriter.Write(IppPrintTests.Request(IppOperation.PrintJob)), remoteIp));

    [Fact]
    public void AddressOutsideAllowedNetsIsRefused()
    {
        IppPrintServer server = new(_dir, new IppAccessPolicy.Options(["10.0.0.0/8", "fd00::/8"], null, null, null, null));

        IppMessage refused = Print(server, "::ffff:192.168.1.5");
        Assert.Equal(ClientErrorNotAuthorized, refused.Status);
        Assert.NotEmpty(refused.Find(IppDelimiterTag.OperationAttributes, "status-message")!.AsString()!);
        // Once nets are configured, a request with no known (null) address is refused as well.
        Assert.Equal(ClientErrorNotAuthorized, Print(server, null).Status);
        Assert.Empty(Directory.GetFiles(_dir, "*.pdf"));

        Assert.Equal(SuccessfulOk, Print(server, "::ffff:10.1.2.3").Status);
        Assert.Equal(SuccessfulOk, Print(server, "fd00::7").Status);
    }

    [Fact]
    public void JobQuotaHoldsAcrossRestart()
    {
        IppAccessPolicy.Options rule = new(null, null, null, 1, null);

        Assert.Equal(SuccessfulOk, Print(new IppPrintServer(_dir, rule), "10.0.0.5").Status);
        // Each call builds a new server on the same directory, so this refusal shows the one-job
        // count outlives a server instance.
        Assert.Equal(ClientErrorRequestEntityTooLarge, Print(new IppPrintServer(_dir, rule), "10.0.0.5").Status);
        Assert.Equal(SuccessfulOk, Print(new IppPrintServer(_dir, rule), "10.0.0.6").Status);
    }

    [Fact]
    public void SizeAndByteQuotaAreRefused()
    {
        int size = IppPrintTests.Pdf.Length;
        Assert.Equal(ClientErrorRequestEntityTooLarge,
            Print(new IppPrintServer(_dir, new(null, size - 1, null, null, null)), "10.0.0.5").Status);

        IppPrintServer server = new(_dir, new(null, size, size + 1, null, TimeSpan.FromHours(1)));
        Assert.Equal(SuccessfulOk, Print(server, "10.0.0.5").Status);
        // A limit equal to the PDF size passes. A second job would bring the total to twice the
        // size, which is more than size + 1, so it is refused.
        Assert.Equal(ClientErrorRequestEntityTooLarge, Print(server, "10.0.0.5").Status);
    }
}
