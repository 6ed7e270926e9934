using SkiaSharp;
using Wellavik.PDFTools.Barcodes;

namespace Wellavik.PDFTools.BarcodeRendering;

/// <summary>Zeichenbares quadratisches Symbol samt Ruhezone.</summary>
public sealed class BarcodeSymbol
{
    private readonly QrModuleMatrix _modules;

    private BarcodeSymbol(QrModuleMatrix modules) => _modules = modules;

    /// <summary>Kantenlänge in Modulen.</summary>
    public int Size => _modules.Size;

    /// <summary>Ob das Modul in Zeile und Spalte dunkel ist.</summary>
    public bool IsDark(int row, int column) => _modules[row, column];

    /// <summary>Symbol aus einem QR-Code; dessen Ruhezone von vier Modulen bleibt erhalten.</summary>
    public static BarcodeSymbol FromQr(QrModuleMatrix matrix) => new(matrix);
}

/// <summary>Vorgaben für die Ausgabe eines Symbols.</summary>
public sealed class BarcodeRenderOptions
{
    /// <summary>Kantenlänge des Symbols in Millimetern.</summary>
    public double TargetSize { get; init; }
}

/// <summary>Schreibt Symbole als PNG.</summary>
public static class BarcodePngWriter
{
    /// <summary>PNG mit der Zielkante bei der Auflösung, dunkle Module auf Weiß.</summary>
    public static byte[] Write(BarcodeSymbol symbol, BarcodeRenderOptions options, double dpi)
    {
        // Ganze Pixel je Modul; der Rest der Kante bleibt weißer Rand.
        int edge = (int)Math.Round(options.TargetSize / 25.4 * dpi);
        int module = Math.Max(1, edge / symbol.Size);
        edge = Math.Max(edge, module * symbol.Size);
        int offset = (edge - module * symbol.Size) / 2;

        using SKBitmap bitmap = new(edge, edge);
        using SKCanvas canvas = new(bitmap);
        canvas.Clear(SKColors.White);
        using SKPaint dark = new() { Color = SKColors.Black };
        for (int row = 0; row < symbol.Size; row++)
        {
            for (int column = 0; column < symbol.Size; column++)
            {
                if (symbol.IsDark(row, column))
                {
                    canvas.DrawRect(offset + column * module, offset + row * module, module, module, dark);
                }
            }
        }

        using SKData png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
