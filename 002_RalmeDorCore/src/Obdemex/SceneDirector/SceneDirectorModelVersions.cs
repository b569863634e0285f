namespace RalmeDor.Core.Obdemex.SceneDirector;

/// <summary>
/// Timeline model versions; Current is the version every normalized timeline, snapshot and plan is
/// given.
/// </summary>
public static class SceneDirectorModelVersions
{
    public const int Wave1 = 1;
    public const int Wave2 = 2;
    public const int Wave3 = 3;
    public const int Wave4 = 4;
    public const int Wave5 = 5;
    public const int Wave6 = 6;
    public const int Wave7 = 7;
    public const int Wave8 = 8;
    public const int Wave9 = 9;
    public const int Wave10 = 10;
    public const int Wave11 = 11;
    public const int Wave12 = 12;
    public const int Wave13 = 13;
    public const int Wave14 = 14;
    public const int Current = Wave14;

    public static bool IsSupported(int version)
    {
        return version is >= Wave1 and <= Current;
    }

    /// <summary>
    /// Clamps into Wave1 to Current, e.g. 0 becomes 1 and 20 becomes 14.
    /// </summary>
    public static int Normalize(int version)
    {
        if (version < Wave1)
        {
            return Wave1;
        }

        return version > Current ? Current : version;
    }
}
