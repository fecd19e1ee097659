/*
 * Scene option whose preview path lies under Root, in a folder named by the lowercased category.
 */
using PrismLoupe.Core.Generation;

namespace PrismLoupe.App.ViewModels;

public sealed record SceneChoice(SceneCategory Category, string Title, string Root)
{
    public string Thumbnail
    {
        get
        {
            var directory = Path.Combine(Root, Category.ToString().ToLowerInvariant());
            var thumbnail = Path.Combine(directory, "thumbnail.jpg");
            // Prefers thumbnail.jpg; otherwise returns the scene.jpg path without checking that it
            // exists.
            if (File.Exists(thumbnail))
            {
                return thumbnail;
            }
            return Path.Combine(directory, "scene.jpg");
        }
    }
}
