/// <summary>
/// Six gem colours; their value order indexes the Game scene's gemMaterials.
/// </summary>
public enum GemType
{
    Red,
    Blue,
    Green,
    Yellow,
    Purple,
    Orange
}
