using QRCoder;

namespace PelbeNia.Scanner.Pairing;

/// <summary>Renders the verification link as a QR code for the technician's phone.</summary>
public static class QrCodeRenderer
{
    /// <summary>PNG bytes of the QR code for <paramref name="text"/>, each module <paramref name="pixelsPerModule"/> pixels wide.</summary>
    public static byte[] RenderPng(string text, int pixelsPerModule)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }
}
