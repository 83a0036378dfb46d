/*
 * Checks LogoFetcher's download and format detection and WebPDecoder's pixel output. The WebP
 * input is a tiny image encoded at run time with SkiaSharp, alongside a short byte array that the
 * fetcher classifies as PNG. The fetcher test maps request paths to canned responses through
 * FuncHandler, and counts requests to show which URLs are turned away before any request is sent.
 */
using System.Net;
using PelbeNia.Scanner.Branding;
using PelbeNia.Scanner.Tests.Support;
using SkiaSharp;

namespace PelbeNia.Scanner.Tests.Branding;

public sealed class BrandingTests
{
    /// <summary>
    /// Encodes a 3x2 image, all one colour except pixel (2,1), as lossless WebP at quality 100, so
    /// decoding must give back exactly those colours.
    /// </summary>
    private static byte[] LosslessWebP()
    {
        using var bitmap = new SKBitmap(new SKImageInfo(3, 2, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        bitmap.Erase(new SKColor(10, 20, 30));
        bitmap.SetPixel(2, 1, new SKColor(200, 100, 50));
        using var pixmap = bitmap.PeekPixels();
        using var data = pixmap.Encode(new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossless, 100));
        return data.ToArray();
    }

    private static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13];

    [Fact]
    public async Task Logos_are_fetched_over_https_and_recognized_by_their_signature()
    {
        var webp = LosslessWebP();
        var handler = new FuncHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/logo.png" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Png) },
            "/logo.webp" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(webp) },
            "/page.html" => FuncHandler.Text("<html></html>"),
            _ => FuncHandler.Text("gone", HttpStatusCode.NotFound),
        });
        var fetcher = new LogoFetcher(new HttpClient(handler));

        Assert.Equal(LogoImageFormat.Png, (await fetcher.FetchAsync("https://cdn.test/logo.png", CancellationToken.None)).ImageFormat);
        var fetchedWebP = await fetcher.FetchAsync("https://cdn.test/logo.webp", CancellationToken.None);
        Assert.Equal(LogoImageFormat.WebP, fetchedWebP.ImageFormat);
        Assert.Equal(webp, fetchedWebP.ImageBytes);
        var html = await fetcher.FetchAsync("https://cdn.test/page.html", CancellationToken.None);
        Assert.True(html.Success);
        Assert.Null(html.ImageFormat);
        Assert.False((await fetcher.FetchAsync("https://cdn.test/missing.png", CancellationToken.None)).Success);

        var requests = handler.Requests.Count;
        // An http URL and a null URL both fail without reaching the handler, as the unchanged
        // request count shows.
        Assert.False((await fetcher.FetchAsync("http://cdn.test/logo.png", CancellationToken.None)).Success);
        Assert.False((await fetcher.FetchAsync(null, CancellationToken.None)).Success);
        Assert.Equal(requests, handler.Requests.Count);
    }

    [Fact]
    public void WebP_decodes_to_bgra_pixels_and_other_bytes_are_refused()
    {
        var image = WebPDecoder.TryDecode(LosslessWebP());

        Assert.NotNull(image);
        Assert.Equal((3, 2, 12), (image.Width, image.Height, image.StrideBytes));
        // Rows are StrideBytes apart and each pixel is 4 bytes wide, so pixel (2,1) starts at 1*12
        // + 2*4 = 20. The colour set as red 200, green 100, blue 50 reads back in BGRA order as
        // 50, 100, 200, 255.
        var offset = 1 * image.StrideBytes + 2 * 4;
        Assert.Equal(new byte[] { 50, 100, 200, 255 }, image.Bgra32Pixels[offset..(offset + 4)]);
        Assert.Equal(new byte[] { 30, 20, 10, 255 }, image.Bgra32Pixels[..4]);
        Assert.Null(WebPDecoder.TryDecode(Png));
    }
}
