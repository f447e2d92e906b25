/*
 * Rewrites the ProductVersion and SchemaVersion attributes of an XML project's VisualBasic element
 * between the 2002 and 2003 formats. Convert clears the read-only bit, loads the XML, optionally
 * writes a backup, rejects any version above VS2003, and maps the old and new versions onto the
 * two ProjectInfo rows. It then refuses a file already at the target ProductVersion, overwrites
 * both attributes and saves over the original.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;

public class VBProjectConverter : IFileConverter
{
    private class ProjectInfo
    {
        public readonly string VersionName;
        public readonly string Version;
        public readonly string SchemaVersion;
        public readonly string FrameworkVersion;

        public ProjectInfo(string versionName, string version, string schemaVersion, string frameworkVersion)
        {
            this.VersionName = versionName;
            this.Version = version;
            this.SchemaVersion = schemaVersion;
            this.FrameworkVersion = frameworkVersion;
        }
    }

    /// <summary>
    /// The 2002 row: Version is compared with and written to ProductVersion, and SchemaVersion is
    /// written to SchemaVersion.
    /// </summary>
    private static readonly ProjectInfo OldInfo = new ProjectInfo("VS.NET 2002", "7.0.9466", "1.0", "v1.0.3705");
    private static readonly ProjectInfo NewInfo = new ProjectInfo("VS.NET 2003", "7.10.3077", "2.0", "v1.1.4322");

    public void Convert(Settings settings)
    {
        Utility.MakeWritable(settings.FileName);

        string projectName = Path.GetFileName(settings.FileName);

        XmlDocument doc = new XmlDocument();
        doc.Load(settings.FileName);

        if((settings.Flags & SettingsFlags.CreateBackups) != 0)
            Utility.Backup(settings.DumpBin, settings.FileName);

        // Because the enum is ordered, > VS2003 catches VS2005 and VS2008; Invalid (0) passes and
        // the mapping below treats it as 2002.
        if(settings.OldVersion > SolutionVersion.VS2003 || settings.NewVersion > SolutionVersion.VS2003)
        {
            string err = string.Format(CultureInfo.CurrentCulture, "The project \"{0}\" cannot be converted. Only Visual Studio versions 2002 and 2003 are supported for .NET projects.", projectName);
            throw new ApplicationException(err);
        }

        // Only VS2003 selects the 2003 row for the old side and only VS2002 selects the 2002 row
        // for the new side, so Invalid counts as 2002 when old and as 2003 when new.
        ProjectInfo oldInfo = settings.OldVersion == SolutionVersion.VS2003 ? NewInfo : OldInfo;
        ProjectInfo newInfo = settings.NewVersion == SolutionVersion.VS2002 ? OldInfo : NewInfo;

        settings.DumpBin.WriteLine("Converting \"{0}\" from version {1} to {2}... ", projectName, oldInfo.VersionName, newInfo.VersionName);
        
        // If the document has no VisualStudioProject/VisualBasic element, vb is null and the
        // attribute lookups throw NullReferenceException.
        XmlNode vb = doc.DocumentElement.SelectSingleNode("//VisualStudioProject/VisualBasic");
        XmlNode productVersion = vb.Attributes["ProductVersion"]; 
        XmlNode schemaVersion = vb.Attributes["SchemaVersion"];
        
        // Only the target is checked: a file at 7.0.9466 asked to go 2003 to 2002 is rejected, and
        // any other ProductVersion is overwritten without comparing it to the old version.
        if(productVersion.InnerText == newInfo.Version)
        {
            string err = string.Format(CultureInfo.CurrentCulture, "The project \"{0}\" cannot be converted as it already version {1}", 
                projectName, newInfo.VersionName);
            throw new ApplicationException(err);
        }

        productVersion.InnerText = newInfo.Version;
        schemaVersion.InnerText = newInfo.SchemaVersion;

        // The backup was written before the checks, so a rejected file still leaves a .bak, but
        // the project itself is saved only here.
        doc.Save(settings.FileName);
    }
}
