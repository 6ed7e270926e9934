using QRCoder;

namespace Wellavik.PDFTools.Barcodes;

/// <summary>Kodiert Text als QR-Code über das Paket QRCoder.</summary>
public static class QrCodeEncoder
{
    /// <summary>Module des QR-Codes zum Text mit Fehlerkorrektur M.</summary>
    public static QrModuleMatrix Encode(string text)
    {
        using QRCodeData data = QRCodeGenerator.GenerateQrCode(text, QRCodeGenerator.ECCLevel.M);

        // QRCoder liefert die Matrix bereits mit der Ruhezone von vier Modulen je Seite.
        return new QrModuleMatrix(data.ModuleMatrix.Select(row => row.Cast<bool>().ToArray()).ToArray());
    }
}

/// <summary>Dunkle und helle Module eines QR-Codes samt Ruhezone.</summary>
public sealed class QrModuleMatrix(bool[][] modules)
{
    /// <summary>Kantenlänge in Modulen.</summary>
    public int Size => modules.Length;

    /// <summary>Ob das Modul in Zeile und Spalte dunkel ist.</summary>
    public bool this[int row, int column] => modules[row][column];
}
