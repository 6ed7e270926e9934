using Wellavik.PDFTools.Barcodes;
using Wellavik.PDFTools.BarcodeRendering;

namespace Wellavik.PDFTools.Spooler.Model;

/// <summary>
/// Rückweg zur Auftragsseite des Spoolers als QR-Code.
/// </summary>
public static class PrintSpoolReturnLink
{
    /// <summary>
    /// Kantenlänge des QR-Codes in Millimetern.
    /// </summary>
    public const double QrSymbolSizeMillimeters = 30;

    /// <summary>
    /// Adresse der Auftragsseite des Spoolers.
    /// </summary>
    public static string BuildUrl(string baseUrl, int jobId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);

        return $"{baseUrl.TrimEnd('/')}/druckerwarteschlange/auftrag/{jobId}";
    }

    /// <summary>
    /// QR-Code der Rückweg-Adresse als PNG.
    /// </summary>
    public static byte[] BuildQrPng(string url, double dpi = 200)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);

        QrModuleMatrix matrix = QrCodeEncoder.Encode(url);
        BarcodeSymbol symbol = BarcodeSymbol.FromQr(matrix);
        // TargetSize carries the millimetre edge length from QrSymbolSizeMillimeters. The dpi
        // argument goes to the writer separately.
        BarcodeRenderOptions options = new()
        {
            TargetSize = QrSymbolSizeMillimeters,
        };

        return BarcodePngWriter.Write(symbol, options, dpi);
    }
}
