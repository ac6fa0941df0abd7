/*
 * Checks the byte length and the image's dimensions against the ImageFiles limits before
 * allocating a bitmap, then decodes into a new BGRA unpremultiplied bitmap. Each failure is thrown
 * as InvalidDataException with localized text.
 */
#nullable disable
using System.IO;
using SkiaSharp;
using Vintagestory.API.Common;
using ChiselGraph.Core;

namespace ChiselGraph;

/// <summary>Decodes image bytes into an unpremultiplied BGRA bitmap after checking size limits.</summary>
public static class ImageDecoder
{
    public static BitmapExternal Decode(byte[] bytes)
    {
        if (bytes.Length == 0 || bytes.Length > ImageFiles.MaxBytes) throw new InvalidDataException(L10n.Get("error-image-bytes"));
        // SKCodec reads from this copied data; both are disposed when Decode returns, while the
        // bitmap is returned inside a BitmapExternal.
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data) ?? throw new InvalidDataException(L10n.Get("error-image-decode"));
        var info = codec.Info;
        if (info.Width < 1 || info.Height < 1 || info.Width > ImageFiles.MaxDimension || info.Height > ImageFiles.MaxDimension) throw new InvalidDataException(L10n.Get("error-image-dimensions"));
        var target = new SKImageInfo(info.Width, info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        var bitmap = new SKBitmap(target);
        var result = codec.GetPixels(target, bitmap.GetPixels());
        // The bitmap is disposed before throwing so a failed decode does not leave it allocated.
        if (result != SKCodecResult.Success) { bitmap.Dispose(); throw new InvalidDataException(L10n.Get("error-decoding", result)); }
        return new BitmapExternal(bitmap);
    }
}
