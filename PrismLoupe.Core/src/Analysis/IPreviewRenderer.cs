/*
 * Declares the renderer contract that turns a raw frame span and its ImageSpec into a
 * PreviewFrame, with BT.709 limited range as the default color interpretation.
 */
using PrismLoupe.Core.Imaging;

namespace PrismLoupe.Core.Analysis;

public interface IPreviewRenderer
{
    PreviewFrame Render(
        ReadOnlySpan<byte> frame,
        ImageSpec spec,
        ColorMatrix matrix = ColorMatrix.Bt709,
        ColorRange range = ColorRange.Limited);
}
