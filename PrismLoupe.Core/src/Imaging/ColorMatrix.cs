/*
 * Defines the choice of YUV color matrix, BT.601 or BT.709, and whether samples use limited or
 * full range.
 */
namespace PrismLoupe.Core.Imaging;

public enum ColorMatrix
{
    Bt601,
    Bt709
}

public enum ColorRange
{
    Limited,
    Full
}
