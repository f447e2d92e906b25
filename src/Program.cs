/*
 * Command-line entry point: it checks the arguments, picks a converter from the file's extension
 * and runs it with the requested versions and flags. It passes itself as the IDumpBin, so
 * converter output goes to the console. It returns 0 on success and 1 on bad arguments or a failed
 * conversion.
 */
using System;
using System.IO;
using System.Text;

public class Program : IDumpBin
{
    public void WriteLine(string format, params object[] args)
    {
        Console.WriteLine(format, args);
    }

    public static int Main(string[] args)
    {
        SettingsFlags flags = SettingsFlags.None;
        // A version argument is valid only if "VS" plus its text names a SolutionVersion member,
        // so "2005" checks VS2005 and "2010" is rejected; the name match is case-sensitive.
        bool valid = args.Length >= 3 && Enum.IsDefined(typeof(SolutionVersion), "VS" + args[1]) && Enum.IsDefined(typeof(SolutionVersion), "VS" + args[2]);

        for (int i = 3; valid && i < args.Length; i++)
        {
            // Each later argument must be "/" plus a SettingsFlags name. One bad option rejects
            // the whole command line, and the accepted flags are ORed together.
            valid = args[i].StartsWith("/") && Enum.IsDefined(typeof(SettingsFlags), args[i].Substring(1));
            if (valid)
                flags |= (SettingsFlags)Enum.Parse(typeof(SettingsFlags), args[i].Substring(1));
        }

        if (!valid)
        {
            Console.WriteLine("Usage: ProjectConverter <file> <from> <to> [/CreateBackups] [/ChangeRelativePaths] [/SwapRefsAndUsings] [/FixNoCheckCLR]");
            Console.WriteLine("       <from> and <to> are 2002, 2003, 2005 or 2008");
            return 1;
        }

        // Project files declare encoding="Windows-1252", which .NET loads only from this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        Program dumpBin = new Program();
        string fileName = Path.GetFullPath(args[0]);

        try
        {
            IFileConverter converter = ConverterFactory.Create(Path.GetExtension(fileName));

            converter.Convert(new Settings((SolutionVersion)Enum.Parse(typeof(SolutionVersion), "VS" + args[1]),
                (SolutionVersion)Enum.Parse(typeof(SolutionVersion), "VS" + args[2]), fileName, flags, dumpBin));
            return 0;
        }
        catch (ApplicationException ex)
        {
            // Expected conversion failures show only their message, while any other exception is
            // printed in full before the exit code 1 below.
            dumpBin.WriteLine("\n\nError: {0}\n", ex.Message);
        }
        catch (Exception ex)
        {
            dumpBin.WriteLine("\n\nUnexpected error occurred. Technical information follows:\n{0}\n", ex);
        }

        return 1;
    }
}
