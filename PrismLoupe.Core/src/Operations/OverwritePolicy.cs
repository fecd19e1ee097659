/*
 * Defines what an operation does when its output path already exists.
 */
namespace PrismLoupe.Core.Operations;

public enum OverwritePolicy
{
    Overwrite,
    AutoRename,
    Skip
}
