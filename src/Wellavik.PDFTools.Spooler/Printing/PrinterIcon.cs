using SkiaSharp;

namespace Wellavik.PDFTools.Printing;

/// <summary>Druckersymbol für die IPP-Symbolabfrage.</summary>
public static class PrinterIcon
{
    /// <summary>Zeichnet das Druckersymbol als PNG mit der angegebenen Kantenlänge in Pixeln.</summary>
    public static byte[] Render(int size)
    {
        using SKSurface surface = SKSurface.Create(new SKImageInfo(size, size));
        SKCanvas canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        // Gezeichnet wird auf einer Fläche von 100 × 100 Einheiten.
        canvas.Scale(size / 100f);
        using SKPaint fill = new() { IsAntialias = true };
        using SKPaint line = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2, Color = new SKColor(0x4A, 0x55, 0x68) };

        // Ablage unter dem Gehäuse
        fill.Color = new SKColor(0xA0, 0xAE, 0xC0);
        canvas.DrawRoundRect(14, 72, 72, 12, 3, 3, fill);

        // Gehäuse mit Ausgabeschlitz und Betriebsleuchte
        fill.Color = new SKColor(0x4A, 0x55, 0x68);
        canvas.DrawRoundRect(8, 16, 84, 46, 8, 8, fill);
        fill.Color = new SKColor(0x1A, 0x20, 0x2C);
        canvas.DrawRect(22, 48, 56, 5, fill);
        fill.Color = new SKColor(0x48, 0xBB, 0x78);
        canvas.DrawCircle(80, 28, 4, fill);

        // Bedrucktes Blatt, das aus dem Schlitz auf die Ablage kommt
        fill.Color = SKColors.White;
        canvas.DrawRect(28, 50, 44, 30, fill);
        canvas.DrawRect(28, 50, 44, 30, line);
        canvas.DrawLine(34, 61, 66, 61, line);
        canvas.DrawLine(34, 70, 58, 70, line);

        using SKImage image = surface.Snapshot();
        using SKData png = image.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
