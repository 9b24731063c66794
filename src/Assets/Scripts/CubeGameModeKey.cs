/// <summary>
/// Enums for main mode, variant and difficulty, and a key struct pairing them with
/// CubeGameManager's gravity mode.
/// </summary>
public enum CubeMainMode
{
    Core,
    Coreless
}

public enum CubeVariantMode
{
    Casual,
    Timed,
    Moves
}

public enum CubeDifficulty
{
    Easy,
    Normal,
    Hard,
    Extreme,
    Insane
}

public struct CubeGameModeKey
{
    public CubeMainMode main;
    public CubeGameManager.GravityMode gravity;
    public CubeVariantMode variant;
    public CubeDifficulty difficulty;
}
