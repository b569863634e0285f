/*
 * Lists Scene Director model versions 1 through 14 and checks or clamps a version number against
 * that range.
 */
namespace RalmeDor.Core.Obdemex.SceneDirector;

public static class SceneDirectorModelVersions
{
    public const int Version1 = 1;
    public const int Version2 = 2;
    public const int Version3 = 3;
    public const int Version4 = 4;
    public const int Version5 = 5;
    public const int Version6 = 6;
    public const int Version7 = 7;
    public const int Version8 = 8;
    public const int Version9 = 9;
    public const int Version10 = 10;
    public const int Version11 = 11;
    public const int Version12 = 12;
    public const int Version13 = 13;
    public const int Version14 = 14;
    /// <summary>
    /// The version the migration service stamps on cards, timelines and committed projected plans.
    /// </summary>
    public const int Current = Version14;

    /// <summary>
    /// Inclusive check, so 1 and 14 pass while 0 and 15 fail.
    /// </summary>
    public static bool IsSupported(int version)
    {
        return version is >= Version1 and <= Current;
    }

    /// <summary>
    /// Clamps into Version1 to Current, e.g. 0 becomes 1 and 20 becomes 14.
    /// </summary>
    public static int Normalize(int version)
    {
        if (version < Version1)
        {
            return Version1;
        }

        return version > Current ? Current : version;
    }
}
