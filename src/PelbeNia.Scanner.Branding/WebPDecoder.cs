using SkiaSharp;

namespace PelbeNia.Scanner.Branding;

/// <summary>Decoded pixels: BGRA, 8 bits a channel, not premultiplied, rows <see cref="StrideBytes"/> apart.</summary>
public sealed class WebPDecodedImage
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required byte[] Bgra32Pixels { get; init; }
    public required int StrideBytes { get; init; }
}

/// <summary>Decodes WebP logos, which the desktop's own image decoders do not read, through SkiaSharp.</summary>
public static class WebPDecoder
{
    /// <summary>The decoded image, or null when the bytes are not a WebP image that decodes.</summary>
    public static WebPDecodedImage? TryDecode(byte[] bytes)
    {
        if (bytes is null || !IsWebP(bytes))
        {
            return null;
        }

        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        if (codec is null)
        {
            return null;
        }

        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        var result = codec.GetPixels(info, out byte[] pixels);
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            return null;
        }

        return new WebPDecodedImage { Width = info.Width, Height = info.Height, Bgra32Pixels = pixels, StrideBytes = info.RowBytes };
    }

    /// <summary>The RIFF container with the WEBP form type.</summary>
    internal static bool IsWebP(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 12 && bytes[..4].SequenceEqual("RIFF"u8) && bytes[8..12].SequenceEqual("WEBP"u8);
}
