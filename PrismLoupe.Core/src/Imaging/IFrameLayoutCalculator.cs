/*
 * Declares deriving a FrameLayout from an ImageSpec, and a FileSource from a file path, its length
 * in bytes and an ImageSpec.
 */
namespace PrismLoupe.Core.Imaging;

public interface IFrameLayoutCalculator
{
    FrameLayout Calculate(ImageSpec imageSpec);

    FileSource CalculateFileSource(
        string path,
        long lengthBytes,
        ImageSpec imageSpec);
}
