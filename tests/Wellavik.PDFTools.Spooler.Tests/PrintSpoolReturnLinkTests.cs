/*
 * Checks that the return link to a spooled job is built as a URL and drawn as a QR code PNG that
 * decodes back to that URL. It also checks that a blank URL is rejected.
 */
using SkiaSharp;
using Wellavik.PDFTools.Spooler.Model;
using ZXing;

namespace Wellavik.PDFTools.Spooler.Tests;

public class PrintSpoolReturnLinkTests
{
    [Fact]
    public void QrPngDecodesBackToUrl()
    {
        // The base ends in a slash, yet the job path is joined without a doubled slash.
        string url = PrintSpoolReturnLink.BuildUrl("http://spooler:5199/", 7);
        using SKBitmap decoded = SKBitmap.Decode(PrintSpoolReturnLink.BuildQrPng(url));
        using SKBitmap bitmap = decoded.Copy(SKColorType.Bgra8888);

        // 30 mm bei 200 dpi sind rund 236 Pixel.
        Assert.InRange(bitmap.Width, 230, 240);
        Assert.Equal(bitmap.Width, bitmap.Height);
        // The copy above puts the pixels in BGRA order, so these bytes match the BGRA32 format
        // given here.
        RGBLuminanceSource source = new(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
        Assert.Equal("http://spooler:5199/druckerwarteschlange/auftrag/7", new BarcodeReaderGeneric().Decode(source)?.Text);
    }

    [Fact]
    public void BlankUrlThrows() =>
        Assert.Throws<ArgumentException>(() => PrintSpoolReturnLink.BuildQrPng(" "));
}
