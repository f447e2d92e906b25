/*
 * Runs Program.Main in-process on files written to a temporary directory, then checks the
 * rewritten files, the exit code and the captured console text. Conversions go in both directions
 * across the supported versions and file types, and the rejected command lines are covered too.
 * xUnit builds a new instance for each test, so each test gets its own directory, which Dispose
 * deletes along with everything the converters wrote.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// One class, so that no two tests swap the console at once.
public class ConverterTests : IDisposable
{
    /// <summary>
    /// Created per test instance, so files from one test never leak into another.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("converter").FullName;
    /// <summary>
    /// Console text captured by the most recent Run; each call overwrites it.
    /// </summary>
    private string output;

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Creates any parent folders first, so nested names such as "sheets/common.vsprops" work; the
    /// returned full path is what gets passed to Main.
    /// </summary>
    private string Write(string name, string text)
    {
        string path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    private string Read(string name)
    {
        return File.ReadAllText(Path.Combine(dir, name));
    }

    /// <summary>
    /// Builds a minimal C++ project that declares Windows-1252 encoding, so reading it depends on
    /// the code-page provider that Main registers.
    /// </summary>
    private static string Project(string version, string body)
    {
        return "<?xml version=\"1.0\" encoding=\"Windows-1252\"?>\n<VisualStudioProject ProjectType=\"Visual C++\" Version=\"" + version + "\" Name=\"App\">\n" + body + "\n</VisualStudioProject>\n";
    }

    /// <summary>
    /// Redirects Console.Out so Main's messages can be asserted. The finally block restores the
    /// real writer and stores the text even if Main throws.
    /// </summary>
    private int Run(params string[] args)
    {
        TextWriter console = Console.Out;
        StringWriter sw = new StringWriter();
        Console.SetOut(sw);
        try
        {
            return Program.Main(args);
        }
        finally
        {
            Console.SetOut(console);
            output = sw.ToString();
        }
    }

    [Fact]
    public void VbProjectGoesUpAndDown()
    {
        // The VB converter keys on the ProductVersion and SchemaVersion pair: 7.0.9466 with 1.0
        // for 2002, and 7.10.3077 with 2.0 for 2003.
        string file = Write("App.vbproj", "<VisualStudioProject>\n<VisualBasic ProjectType=\"Local\" ProductVersion=\"7.0.9466\" SchemaVersion=\"1.0\" />\n</VisualStudioProject>");

        Assert.Equal(0, Run(file, "2002", "2003"));
        Assert.Contains("ProductVersion=\"7.10.3077\" SchemaVersion=\"2.0\"", Read("App.vbproj"));
        Assert.Equal(0, Run(file, "2003", "2002"));
        Assert.Contains("ProductVersion=\"7.0.9466\" SchemaVersion=\"1.0\"", Read("App.vbproj"));
    }

    [Fact]
    public void WizardFileGoesUpAndDown()
    {
        string file = Write("Wiz.vsz", "VSWIZARD 7.0\nWizard=VsWizard.VsWizardEngine\nParam=\"WIZARD_NAME = App\"\n");

        // Upgrading appends ".7.1" to the Wizard engine line and leaves the other lines untouched;
        // downgrading strips it again.
        Assert.Equal(0, Run(file, "2002", "2003"));
        Assert.Equal(new[] { "VSWIZARD 7.0", "Wizard=VsWizard.VsWizardEngine.7.1", "Param=\"WIZARD_NAME = App\"" }, File.ReadAllLines(file));
        Assert.Equal(0, Run(file, "2003", "2002"));
        Assert.Equal(new[] { "VSWIZARD 7.0", "Wizard=VsWizard.VsWizardEngine", "Param=\"WIZARD_NAME = App\"" }, File.ReadAllLines(file));
    }

    [Fact]
    public void VcProjectUpgradeAddsAndDowngradeRemovesNoCheckClr()
    {
        string file = Write("App.vcproj", Project("7.00",
            "<Configurations><Configuration Name=\"Debug|Win32\"><Tool Name=\"VCLinkerTool\" AdditionalDependencies=\"a.lib\" /></Configuration>" +
            "<Configuration Name=\"Release|Win32\"><Tool Name=\"VCLinkerTool\" /></Configuration></Configurations>"));

        // With /FixNoCheckCLR an upgrade appends nochkclr.obj after a space to an existing
        // dependency list. A linker tool with no list gets it as the whole value, so the two
        // linker tools give exactly two matches.
        Assert.Equal(0, Run(file, "2002", "2005", "/FixNoCheckCLR"));
        string text = Read("App.vcproj");
        Assert.Contains("Version=\"8.00\"", text);
        Assert.Contains("AdditionalDependencies=\"a.lib nochkclr.obj\"", text);
        Assert.Contains("AdditionalDependencies=\"nochkclr.obj\"", text);
        Assert.Equal(2, Regex.Matches(text, "nochkclr").Count);

        // The reverse run with the same flag removes every occurrence again.
        Assert.Equal(0, Run(file, "2005", "2002", "/FixNoCheckCLR"));
        Assert.DoesNotContain("nochkclr", Read("App.vcproj"));
    }

    [Fact]
    public void VcProjectDowngradeDropsX64AndMergesPropertySheets()
    {
        // The property sheet sits in a subfolder and is referenced as ".\sheets\common.vsprops",
        // so its path is resolved relative to the project's folder.
        Write("sheets/common.vsprops", "<?xml version=\"1.0\" encoding=\"Windows-1252\"?>\n<VisualStudioPropertySheet ProjectType=\"Visual C++\" Version=\"8.00\" Name=\"common\" OutputDirectory=\"out\">\n" +
            "<Tool Name=\"VCCLCompilerTool\" AdditionalIncludeDirectories=\"shared\" PreprocessorDefinitions=\"COMMON\" />\n" +
            "<Tool Name=\"VCLinkerTool\" AdditionalDependencies=\"kernel32.lib\" AdditionalOptions=\"/sheet\" />\n</VisualStudioPropertySheet>");
        string file = Write("App.vcproj", Project("8.00",
            "<Platforms><Platform Name=\"Win32\" /><Platform Name=\"x64\" /></Platforms>\n<Configurations>\n" +
            "<Configuration Name=\"Debug|Win32\" InheritedPropertySheets=\"missing.vsprops;.\\sheets\\common.vsprops\">\n" +
            "<Tool Name=\"VCCLCompilerTool\" AdditionalIncludeDirectories=\"inc\" PreprocessorDefinitions=\"$(NoInherit);MINE\" />\n" +
            "<Tool Name=\"VCLinkerTool\" AdditionalDependencies=\"user32.lib\" AdditionalOptions=\"$(Inherit) /mine\" />\n</Configuration>\n" +
            "<Configuration Name=\"Debug|x64\" />\n</Configurations>\n" +
            "<Files><File RelativePath=\"App.cpp\"><FileConfiguration Name=\"Debug|x64\" /><FileConfiguration Name=\"Debug|Win32\" /></File></Files>"));

        // Going from 2005 to 2003 succeeds even though missing.vsprops does not exist; the missing
        // sheet is only reported in the output.
        Assert.Equal(0, Run(file, "2005", "2003"));
        string text = Read("App.vcproj");
        Assert.Contains("Version=\"7.10\"", text);
        // The x64 platform, its configuration and the file-level x64 configuration are all
        // removed, while the Win32 entries stay.
        Assert.DoesNotContain("x64", text);
        Assert.Contains("FileConfiguration Name=\"Debug|Win32\"", text);
        Assert.Contains("File not found", output);
        Assert.DoesNotContain("InheritedPropertySheets", text);
        // Merging copies sheet attributes the configuration lacks, such as OutputDirectory, onto
        // the configuration.
        Assert.Contains("OutputDirectory=\"out\"", text);
        // Include directories join as project value then sheet value with ";" ("inc;shared"). A
        // value starting with $(NoInherit) is left exactly as written.
        Assert.Contains("AdditionalIncludeDirectories=\"inc;shared\" PreprocessorDefinitions=\"$(NoInherit);MINE\"", text);
        // Dependencies join with a space ("user32.lib kernel32.lib"). In "$(Inherit) /mine" the
        // sheet's "/sheet" takes the place of $(Inherit).
        Assert.Contains("AdditionalDependencies=\"user32.lib kernel32.lib\" AdditionalOptions=\"/sheet /mine\"", text);
    }

    [Fact]
    public void VcProjectTo2002SwapsReferencesForUsingsAndFixesFiles()
    {
        string project = Project("7.10",
            "<References><AssemblyReference RelativePath=\"System.dll\" /><AssemblyReference RelativePath=\"System.Data.dll\" /></References>\n" +
            "<Configurations><Configuration Name=\"Debug|Win32\"><Tool Name=\"VCCLCompilerTool\" UsePrecompiledHeader=\"0\" /></Configuration></Configurations>\n" +
            "<Files><Filter Name=\"Header Files\" />\n<Filter Name=\"Source Files\"><File RelativePath=\"App.cpp\" /><File RelativePath=\"..\\x.cpp\" />" +
            "<File RelativePath=\"Form.resX\" /><File RelativePath=\"Form.resX.cs\" /></Filter></Files>");
        string file = Write("App.vcproj", project);

        Assert.Equal(0, Run(file, "2003", "2002", "/SwapRefsAndUsings", "/ChangeRelativePaths"));
        string text = Read("App.vcproj");
        // Line endings are normalised first because the rewritten project may use CRLF. The
        // previously empty Header Files filter gains a stdafx.h entry.
        Assert.Contains("<Filter Name=\"Header Files\">\n      <File RelativePath=\".\\stdafx.h\" />", text.Replace("\r\n", "\n"));
        // A project going to 2002 has UsePrecompiledHeader 0 rewritten to 3.
        Assert.Contains("UsePrecompiledHeader=\"3\"", text);
        // With /ChangeRelativePaths, plain names gain a ".\" prefix while a path starting with
        // ".." is left alone.
        Assert.Contains("RelativePath=\".\\App.cpp\"", text);
        Assert.Contains("RelativePath=\"..\\x.cpp\"", text);
        // An entry whose path ends exactly in "Form.resX" is dropped, but "Form.resX.cs" is kept
        // and re-prefixed.
        Assert.DoesNotContain("Form.resX\"", text);
        Assert.Contains("RelativePath=\".\\Form.resX.cs\"", text);

        // A second run over the same header, now with a comment that mentions #using, writes no
        // #using line again.
        File.AppendAllText(Path.Combine(dir, "stdafx.h"), "// each reference gets a #using line\n");
        // The first run left the project at 2002, so the 7.10 text is written back to give the
        // second 2003-to-2002 run the same input.
        Write("App.vcproj", project);
        Assert.Equal(0, Run(file, "2003", "2002", "/SwapRefsAndUsings"));
        string stdafx = Read("stdafx.h");
        // Single requires exactly one match, so each #using line written by the first run is not
        // written a second time.
        Assert.Single(Regex.Matches(stdafx, "#using <System.dll>"));
        Assert.Single(Regex.Matches(stdafx, "#using <System.Data.dll>"));
    }

    [Fact]
    public void VcProjectConvertsTheWizardFilesItLists()
    {
        string wizard = Write("Wiz.vsz", "VSWIZARD 7.0\nWizard=VsWizard.VsWizardEngine.7.1\n");
        // The project lists the wizard file, so converting the project also converts Wiz.vsz next
        // to it.
        string project = Project("7.10", "<Files><File RelativePath=\".\\Wiz.vsz\" /></Files>");
        string file = Write("App.vcproj", project);

        Assert.Equal(0, Run(file, "2003", "2002"));
        Assert.Equal("Wizard=VsWizard.VsWizardEngine", File.ReadAllLines(wizard)[1]);
        Assert.Contains("Version=\"7.00\"", Read("App.vcproj"));

        Write("App.vcproj", project);
        // Going from 2003 to 2005 has no wizard conversion, yet Main still returns 0.
        Assert.Equal(0, Run(file, "2003", "2005"));
        // The wizard failure is only reported, and the project itself is still upgraded.
        Assert.Contains("Error: The file \"Wiz.vsz\" cannot be converted.", output);
        Assert.Contains("Version=\"8.00\"", Read("App.vcproj"));
    }

    [Fact]
    public void CreateBackupsKeepsTheOriginal()
    {
        string file = Write("Wiz.vsz", "VSWIZARD 7.0\nWizard=VsWizard.VsWizardEngine\n");
        byte[] original = File.ReadAllBytes(file);

        // /CreateBackups leaves the unconverted bytes in a copy named with ".bak" appended, while
        // the original path gets the converted text.
        Assert.Equal(0, Run(file, "2002", "2003", "/CreateBackups"));
        Assert.Equal(original, File.ReadAllBytes(file + ".bak"));
        Assert.NotEqual(original, File.ReadAllBytes(file));
    }

    [Fact]
    public void RejectedInputsExitNonZero()
    {
        string file = Write("App.vcproj", Project("7.10", ""));
        byte[] original = File.ReadAllBytes(file);
        // A project already at 7.10 but claimed as 2002 is refused with exit code 1, and the byte
        // comparison shows the file was not written.
        Assert.Equal(1, Run(file, "2002", "2003"));
        Assert.Contains("Error: The project \"App.vcproj\" cannot be converted as it already version VS.NET 2003", output);
        Assert.Equal(original, File.ReadAllBytes(file));

        string vb = Write("App.vbproj", "<VisualStudioProject><VisualBasic ProductVersion=\"7.10.3077\" SchemaVersion=\"2.0\" /></VisualStudioProject>");
        // The VB converter handles only 2002 and 2003, so a target of 2005 fails.
        Assert.Equal(1, Run(vb, "2003", "2005"));
        Assert.Contains("Only Visual Studio versions 2002 and 2003 are supported", output);

        // A .csproj reaches the factory's default branch, and its message is printed with the
        // "Error:" prefix.
        Assert.Equal(1, Run(Write("App.csproj", "<Project />"), "2002", "2003"));
        Assert.Contains("Error: Files with the extension \".csproj\" cannot be converted.", output);
        // Too few arguments and a year with no SolutionVersion member both print the usage text
        // instead of converting.
        Assert.Equal(1, Run(file, "2003"));
        Assert.Contains("Usage:", output);
        Assert.Equal(1, Run(file, "2003", "2010"));
        Assert.Contains("Usage:", output);
    }
}
