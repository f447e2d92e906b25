/*
 * Swaps the VsWizardEngine name on the second line of a text file between the 2002 and 2003 forms.
 * Convert clears the read-only bit, optionally writes a backup, rejects versions above VS2003, and
 * picks the old and new VszVersionInfo rows. It then streams the file into a ".cvttmp" copy with
 * only the second line changed and finally replaces the original with that copy.
 */
using System;
using System.IO;
using System.Globalization;

public class VszFileConverter : IFileConverter
{
    private class VszVersionInfo
    {
        public readonly string VersionName;
        public readonly string Version;

        public VszVersionInfo(string versionName, string version)
        {
            this.VersionName = versionName;
            this.Version = version;
        }
    }

    private static readonly VszVersionInfo OldInfo = new VszVersionInfo("VS.NET 2002", "VsWizardEngine");     
    private static readonly VszVersionInfo NewInfo = new VszVersionInfo("VS.NET 2003", "VsWizardEngine.7.1");  

    public void Convert(Settings settings)
    {
        Utility.MakeWritable(settings.FileName);

        string projectName = Path.GetFileName(settings.FileName);

        if((settings.Flags & SettingsFlags.CreateBackups) != 0)
            Utility.Backup(settings.DumpBin, settings.FileName);

        if(settings.OldVersion > SolutionVersion.VS2003 || settings.NewVersion > SolutionVersion.VS2003)
        {
            string err = string.Format(CultureInfo.CurrentCulture, "The file \"{0}\" cannot be converted. Only Visual Studio versions 2002 and 2003 are supported for .NET projects.", projectName);
            throw new ApplicationException(err);
        }

        // Same mapping as the VB converter: only VS2003 selects the 2003 row for the old side, and
        // only VS2002 selects the 2002 row for the new side.
        VszVersionInfo oldInfo = settings.OldVersion == SolutionVersion.VS2003 ? NewInfo : OldInfo;
        VszVersionInfo newInfo = settings.NewVersion == SolutionVersion.VS2002 ? OldInfo : NewInfo;

        settings.DumpBin.WriteLine("Converting \"{0}\" from version {1} to {2}... ", projectName, oldInfo.VersionName, newInfo.VersionName);

        StreamReader sr = new StreamReader(settings.FileName);
        StreamWriter sw = null;
        string line = null;

        try
        {
            sw = new StreamWriter(settings.FileName + ".cvttmp", false);

            // The first line is copied unchanged; the engine name is expected on the second line.
            sw.WriteLine(sr.ReadLine());
            line = sr.ReadLine();
            
            // A line ending in "VsWizardEngine.7.1" does not end in "VsWizardEngine", so each
            // direction rejects only a file already in its target form.
            if(line.EndsWith(newInfo.Version))
            {
                string err = string.Format(CultureInfo.CurrentCulture, "The file \"{0}\" cannot be converted as it already version {1}", 
                    projectName, newInfo.VersionName);
                throw new ApplicationException(err);
            }

            // Example: a line ending in "VsWizardEngine" becomes "...VsWizardEngine.7.1"; in the
            // 2002 direction, "VsWizardEngine.7.1" is replaced by "VsWizardEngine".
            line = line.Replace(oldInfo.Version, newInfo.Version);
            sw.WriteLine(line);

            while((line = sr.ReadLine()) != null)
                sw.WriteLine(line);
        }
        finally
        {
            // Both streams are closed before the delete and move. After an exception, the partial
            // .cvttmp stays on disk and the original is not replaced.
            sr.Close();
            if(sw != null)
                sw.Close();
        }


        // The original is deleted first because File.Move throws when the destination already
        // exists.
        File.Delete(settings.FileName);
        File.Move(settings.FileName + ".cvttmp", settings.FileName);
    }
}
