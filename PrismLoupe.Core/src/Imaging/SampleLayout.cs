/*
 * Defines enums describing raw sample layout: Bayer mosaic order, byte order, bit alignment within
 * a sample, numeric conversion mode and overflow handling.
 */
namespace PrismLoupe.Core.Imaging;

public enum BayerPattern
{
    None,
    RGGB,
    GRBG,
    GBRG,
    BGGR
}

public enum ByteOrder
{
    LittleEndian,
    BigEndian
}

public enum BitAlignment
{
    LsbAligned,
    MsbAligned
}

public enum NumericConversionMode
{
    PreserveNumericValue,
    ScaleFullRange,
    ReinterpretBits,
    Shift
}

public enum OverflowPolicy
{
    Saturate,
    Wrap,
    Error
}
