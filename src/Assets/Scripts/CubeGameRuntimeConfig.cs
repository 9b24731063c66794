/// <summary>
/// Holds one settings value in static properties. Set stores it and raises HasConfig, while Clear
/// lowers only the flag and leaves Current as it was.
/// </summary>
public static class CubeGameRuntimeConfig
{
    public static bool HasConfig { get; private set; }
    public static CubeGameModeSettings Current { get; private set; }

    public static void Set(CubeGameModeSettings settings)
    {
        Current = settings;
        HasConfig = true;
    }

    public static void Clear()
    {
        HasConfig = false;
    }
}
