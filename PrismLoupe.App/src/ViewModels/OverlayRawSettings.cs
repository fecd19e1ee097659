/*
 * Holds the editable decode parameters for the overlay image and builds an ImageSpec from them on
 * demand. The storage depth is never stored; it is worked out from the format each time. A format
 * change resets the effective bit depth and, for formats without Bayer support, the Bayer pattern.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrismLoupe.Core.Imaging;

namespace PrismLoupe.App.ViewModels;

/// <summary>View model over the core <see cref="ImageSpec"/>: an <b>input spec</b> for the overlay image.
/// Selects the format, byte order, alignment and Bayer pattern to decode the loaded image with.
/// <see cref="Apply"/> seeds it from a resolved hint; the editable parameters read back via <see cref="Spec"/>
/// (the format-determined fields are not exposed for editing).</summary>
public sealed partial class OverlayRawSettings : ObservableObject
{
    [ObservableProperty] private int _width = 1920;
    [ObservableProperty] private int _height = 1080;
    [ObservableProperty] private PixelFormatId _format;
    [ObservableProperty] private int _effectiveBitDepth = 8;
    [ObservableProperty] private ByteOrder _byteOrder;
    [ObservableProperty] private BitAlignment _bitAlignment;
    [ObservableProperty] private BayerPattern _bayer;

    public bool SupportsBayer => Format is PixelFormatId.GrayU8 or PixelFormatId.GrayU16;

    public bool Is16Bit => Storage(Format) == 16;

    public bool HasByteOrder => Storage(Format) > 8;

    /// <summary>
    /// Gives 16 bits for the 16-bit gray formats, 32 for the 32-bit gray formats and 8 for every
    /// other format.
    /// </summary>
    private static int Storage(PixelFormatId value) => value switch
    {
        PixelFormatId.GrayS16 or PixelFormatId.GrayU16 => 16,
        PixelFormatId.GrayU32 or PixelFormatId.GrayS32 => 32,
        _ => 8,
    };

    /// <summary>The current settings as the spec the overlay decodes with.</summary>
    internal ImageSpec Spec => new()
    {
        Width = Width,
        Height = Height,
        PixelFormat = Format,
        StorageBitDepth = Storage(Format),
        EffectiveBitDepth = Storage(Format) == 16 ? EffectiveBitDepth : Storage(Format),
        ByteOrder = ByteOrder,
        BitAlignment = BitAlignment,
        Bayer = Bayer,
    };

    internal void Apply(ImageSpec hint)
    {
        Width = hint.Width;
        Height = hint.Height;
        // Format goes before EffectiveBitDepth and Bayer because its change handler overwrites
        // both, so the hint's values set afterwards survive.
        Format = hint.PixelFormat;
        Bayer = hint.Bayer;
        EffectiveBitDepth = hint.EffectiveBitDepth;
        BitAlignment = hint.BitAlignment;
        ByteOrder = hint.ByteOrder;
    }

    partial void OnFormatChanged(PixelFormatId value)
    {
        EffectiveBitDepth = Storage(value);
        if (!SupportsBayer)
        {
            Bayer = BayerPattern.None;
        }
        // These derived flags read Format but have no backing field, so they are announced here
        // for bindings to refresh.
        OnPropertyChanged(nameof(SupportsBayer));
        OnPropertyChanged(nameof(Is16Bit));
        OnPropertyChanged(nameof(HasByteOrder));
    }

    public IReadOnlyList<PixelFormatId> Formats { get; } = Enum.GetValues<PixelFormatId>();

    public IReadOnlyList<BayerPattern> BayerPatterns { get; } = Enum.GetValues<BayerPattern>();

    public IReadOnlyList<ByteOrder> ByteOrders { get; } = Enum.GetValues<ByteOrder>();

    public IReadOnlyList<BitAlignment> BitAlignments { get; } = Enum.GetValues<BitAlignment>();
}
