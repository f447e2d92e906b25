using System;

public class StudioVersionProfile
{
    public readonly string VersionName;

    public StudioVersionProfile(string versionName)
    {
        this.VersionName = versionName;
    }

    /// <summary>
    /// Indexed by the numeric value of SolutionVersion, like the VC converter's table.
    /// </summary>
    private static readonly StudioVersionProfile[] Profiles = new StudioVersionProfile[]
    {
        null,
        new StudioVersionProfile("VS.NET 2002"),
        new StudioVersionProfile("VS.NET 2003"),
        new StudioVersionProfile("VS 2005"),
        new StudioVersionProfile("VS 2008"),
    };

    public static StudioVersionProfile getVsProfile(SolutionVersion solVersion)
    {
        return Profiles[(int)solVersion];
    }
}
