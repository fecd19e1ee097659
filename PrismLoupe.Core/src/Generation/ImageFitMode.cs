/*
 * Defines the enums for how a source image is fitted into the frame area and which scene category
 * a generated scene draws from.
 */
namespace PrismLoupe.Core.Generation;

public enum ImageFitMode
{
    Stretch,
    CenterCrop,
    Letterbox,
    Tile
}

public enum SceneCategory
{
    City,
    Galaxy,
    Objects,
    Crowd,
    Pedestrians
}
