/*
 * Reads a raw spec from hints in a file name, such as scene_3840x2160_rgb24_10bit_rggb.raw. A
 * regex token counts only where no uppercase letter or digit touches it.
 */
using System.Text.RegularExpressions;
using PrismLoupe.Core.Imaging;

namespace PrismLoupe.App.Services;

internal static class RawHints
{
    private static Match Token(string token, string name) =>
        Regex.Match(name, $@"(?<![A-Z0-9])(?:{token})(?![A-Z0-9])");

    /// <summary>
    /// Starts from spec and overrides what the name names: WIDTHxHEIGHT, a pixel format name, a
    /// Bayer pattern and an effective bit depth such as 10bit. A named format resets both depths
    /// to its storage width first.
    /// </summary>
    public static ImageSpec FromName(string path, ImageSpec spec)
    {
        var name = Path.GetFileNameWithoutExtension(path).ToUpperInvariant();
        if (Token(@"(\d+)X(\d+)", name) is { Success: true } size)
            spec = spec with { Width = int.Parse(size.Groups[1].Value), Height = int.Parse(size.Groups[2].Value) };
        foreach (var format in Enum.GetValues<PixelFormatId>())
        {
            if (!Token(format.ToString().ToUpperInvariant(), name).Success) continue;
            var bits = format is PixelFormatId.GrayU16 or PixelFormatId.GrayS16 ? 16 : format is PixelFormatId.GrayU32 or PixelFormatId.GrayS32 ? 32 : 8;
            spec = spec with { PixelFormat = format, StorageBitDepth = bits, EffectiveBitDepth = bits, Bayer = BayerPattern.None };
            break;
        }
        foreach (var bayer in Enum.GetValues<BayerPattern>())
            if (bayer != BayerPattern.None && Token(bayer.ToString().ToUpperInvariant(), name).Success) spec = spec with { Bayer = bayer };
        if (Token(@"(\d+)BITS?", name) is { Success: true } depth && int.Parse(depth.Groups[1].Value) is var effective && effective <= spec.StorageBitDepth)
            spec = spec with { EffectiveBitDepth = effective };
        return spec;
    }
}
