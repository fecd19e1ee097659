/*
 * Signals a missing scene resource as an InvalidOperationException carrying only a message.
 */
namespace PrismLoupe.Core.Generation;

public sealed class SceneResourceMissingException : InvalidOperationException
{
    public SceneResourceMissingException(string message) : base(message) { }
}
