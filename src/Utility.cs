/*
 * Shared pieces used by the converters: Settings carries the source and target versions, the file
 * path, option bits and the IDumpBin sink that the converters write progress to, while Utility
 * clears the read-only bit, copies a .bak backup and resolves project-relative paths.
 */
using System;
using System.IO;
using System.DirectoryServices;

public interface IFileConverter
{
    void Convert(Settings settings);
}

public interface IDumpBin
{
    void WriteLine(string format, params object[] args);
}

/// <summary>
/// Values are bits joined with |, and converters test each one with (Flags &amp; X) != 0, so None
/// means no option is set.
/// </summary>
[Flags]
public enum SettingsFlags
{
    None                 = 0x00,
    Quiet                = 0x01,
    CreateBackups        = 0x02,
    ChangeHintPaths      = 0x10,
    WebProjects          = 0x20,
    ChangeRelativePaths  = 0x100,
    SwapRefsAndUsings    = 0x200,
    FixNoCheckCLR        = 0x400,
}

/// <summary>
/// Order matters: converters compare versions with &lt; and &gt;, and VCProjectConverter indexes
/// its table by the numeric value, so members must stay in ascending release order.
/// </summary>
public enum SolutionVersion
{
    Invalid = 0,
    VS2002  = 1,
    VS2003  = 2,
    VS2005  = 3,
    VS2008  = 4,
}

public class Settings
{
    public readonly SolutionVersion OldVersion;
    public readonly SolutionVersion NewVersion;
    public readonly string FileName;
    public readonly SettingsFlags Flags;
    public readonly IDumpBin DumpBin;

    public Settings(SolutionVersion oldVersion, SolutionVersion newVersion, string fileName, SettingsFlags flags, IDumpBin dumpBin)
    {
        this.OldVersion = oldVersion;
        this.NewVersion = newVersion;
        this.FileName = fileName;
        this.Flags = flags;
        this.DumpBin = dumpBin;
    }
}

public static class Utility
{
    public static void MakeWritable(string fileName)
    {
        // Only the ReadOnly bit is cleared; every other attribute keeps its value.
        File.SetAttributes(fileName, File.GetAttributes(fileName) & ~FileAttributes.ReadOnly);
    }

    public static void Backup(IDumpBin dumpBin, string fileName)
    {
        // The overwrite argument is true, so a second run replaces the earlier .bak with the
        // current file.
        File.Copy(fileName, fileName + ".bak", true);
        dumpBin.WriteLine("Backed up \"{0}\" to \"{0}.bak\"", Path.GetFileName(fileName));
    }

    /// <summary>
    /// Project files hold paths relative to the project's folder with Windows separators.
    /// </summary>
    public static string GetRealFileName(string directory, string fileName)
    {
        // Example: directory "C:\proj" and fileName "..\sheets\a.vsprops" combine and normalize to
        // "C:\sheets\a.vsprops".
        return Path.GetFullPath(Path.Combine(directory, fileName.Replace('\\', Path.DirectorySeparatorChar)));
    }
}
