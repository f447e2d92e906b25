using System;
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
/// Bit values can be combined; converters test them with a bitwise AND.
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
/// The numeric order is relied on by the range comparisons and by the VC table index.
/// </summary>
public enum SolutionVersion
{
    Invalid = 0,
    VS2002  = 1,
    VS2003  = 2,
    VS2005  = 3,
    VS2008  = 4,
}
