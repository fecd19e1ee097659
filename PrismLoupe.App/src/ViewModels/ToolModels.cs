/*
 * Enumerations naming the modes of processing tools, comparison views, hex byte side, overlays and
 * image-math pages.
 */
namespace PrismLoupe.App.ViewModels;

public enum ProcessingToolMode { Convert, Endian, Repeat, UvFill, Resize, Split, Shift }
public enum CompareMode { Text, Hex, Image }
public enum HexByteSide { Left, Right }
public enum OverlayMode { Swipe, AlphaBlend, Difference }
public enum ImageMathPageMode { Mean, Arithmetic }
