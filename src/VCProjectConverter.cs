/*
 * Converts a Visual C++ XML project between the VS2002 and VS2008 formats by editing one loaded
 * XmlDocument in a fixed series of passes before a single Save. Convert rewrites the root Version
 * attribute. Depending on direction and flags, it then moves assembly references into #using lines
 * of stdafx.h, adds or strips nochkclr.obj on linker tools, prefixes relative paths, drops .resX
 * files and x64 entries, and inlines inherited property sheets through MergePropertySheet and the
 * recursive MergeNode. Each listed .vsz file is converted with a copied Settings by the converter
 * ConverterFactory returns, with failures reported through DumpBin.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Collections;
using System.Globalization;

public class VCProjectConverter : IFileConverter
{
    private class ProjectInfo
    {
        public readonly SolutionVersion SolVersion;
        public readonly string Version;
        /// <summary>
        /// Looked up through StudioVersionProfile on every read rather than stored.
        /// </summary>
        public string VersionName { get { return StudioVersionProfile.getVsProfile(SolVersion).VersionName; } }

        public ProjectInfo(SolutionVersion solVersion, string version)
        {
            this.SolVersion = solVersion;
            this.Version = version;
        }
    }

    /// <summary>
    /// Indexed by the numeric value of SolutionVersion, so slot 0 (Invalid) is null and the order
    /// must follow the enum; GetProjectInfo asserts the match.
    /// </summary>
    private static readonly ProjectInfo[] ProjectsInfo = new ProjectInfo[]
    {
        null,
        new ProjectInfo(SolutionVersion.VS2002, "7.00"),
        new ProjectInfo(SolutionVersion.VS2003, "7.10"),
        new ProjectInfo(SolutionVersion.VS2005, "8.00"),
        new ProjectInfo(SolutionVersion.VS2008, "9.00"),
    };

    /// <summary>
    /// Returns the first child element with the same tag and the same Name attribute, otherwise
    /// appends a new empty one. An empty name never matches, and GetAttribute returns "" when Name
    /// is absent, so unnamed source elements always get a fresh sibling.
    /// </summary>
    private XmlElement FindCreateElement(XmlElement parent, string tagName, string name)
    {
        XmlElement elem = null;

        if (name != "")
        {
            foreach (XmlNode node in parent.ChildNodes)
                if (node.NodeType == XmlNodeType.Element)
                {
                    XmlElement xel = (XmlElement)node;
                    if (xel.Name == tagName && xel.GetAttribute("Name") == name)
                    {
                        elem = xel;
                        break;
                    }
                }
        }

        if (elem == null)
        {
            // The new element starts without attributes; MergeNode then copies all of the source's
            // attributes into it, Name included.
            elem = parent.OwnerDocument.CreateElement(tagName);
            parent.AppendChild(elem);
        }

        return elem;
    }

    /// <summary>
    /// Attributes missing from target are copied. For existing ones, $(NoInherit) keeps the target,
    /// $(Inherit) is replaced by the source value, include directories join with ';', options and
    /// dependencies join with ' ', and anything else keeps the target value. Example: "inc" plus
    /// "..\common" gives "inc;..\common"; "$(Inherit);x" plus "y" gives "y;x".
    /// </summary>
    private void MergeNode(XmlElement target, XmlElement source)
    {
        foreach (XmlAttribute attr in source.Attributes)
        {
            string aName = attr.Name;

            if (!target.HasAttribute(aName))
                target.SetAttribute(aName, attr.Value);
            else
            {
                string val = target.GetAttribute(aName);
                if (val.IndexOf("$(NoInherit)") >= 0)
                {
                    continue;
                }
                else
                    if (val.IndexOf("$(Inherit)") >= 0)
                        val = val.Replace("$(Inherit)", attr.Value);
                    else if (aName == "AdditionalIncludeDirectories")
                        val = val + ';' + attr.Value;
                    else if (aName == "AdditionalOptions" || aName == "AdditionalDependencies")
                        val = val + ' ' + attr.Value;
                target.SetAttribute(aName, val);
            }
        }

        // Child elements pair up by tag and Name, so a sheet's Tool Name="VCCLCompilerTool" merges
        // into the configuration's tool of that name.
        foreach (XmlNode node in source.ChildNodes)
            if (node.NodeType == XmlNodeType.Element)
            {
                XmlElement src = (XmlElement)node;

                XmlElement dest = FindCreateElement(target, node.Name, src.GetAttribute("Name"));

                MergeNode(dest, src);
            }
    }

    private void MergePropertySheet(XmlElement configElement, string sheetFileName)
    {
        // read the property sheet and merge the options into the configuration
        XmlDocument sDoc = new XmlDocument();
        sDoc.Load(sheetFileName);

        // Without these removals, ProjectType and Version, which a Configuration lacks, would be
        // copied onto it, and the sheet's Name would pass through the merge rules.
        sDoc.DocumentElement.RemoveAttribute("ProjectType");
        sDoc.DocumentElement.RemoveAttribute("Version");
        sDoc.DocumentElement.RemoveAttribute("Name");

        MergeNode(configElement, sDoc.DocumentElement);
    }

    public void Convert(Settings settings)
    {
        Utility.MakeWritable(settings.FileName);

        string projectName = Path.GetFileName(settings.FileName);

        XmlDocument doc = new XmlDocument();
        doc.Load(settings.FileName);

        if((settings.Flags & SettingsFlags.CreateBackups) != 0)
            Utility.Backup(settings.DumpBin, settings.FileName);

        // Invalid hits the null slot in ProjectsInfo, which ends in NullReferenceException either
        // in the assert or at the VersionName reads below.
        ProjectInfo oldInfo = GetProjectInfo(settings.OldVersion);
        ProjectInfo newInfo = GetProjectInfo(settings.NewVersion);

        settings.DumpBin.WriteLine("Converting \"{0}\" from version {1} to {2}... ", projectName, oldInfo.VersionName, newInfo.VersionName);

        XmlNode VisualStudioProject = doc.DocumentElement.SelectSingleNode("//VisualStudioProject");

        XmlNode version = VisualStudioProject.Attributes["Version"];

        // Only the target is compared: a file at "8.00" with NewVersion VS2005 is rejected before
        // anything is saved, though a backup may already exist.
        if (version.InnerText == newInfo.Version)
        {
            string err = string.Format(CultureInfo.CurrentCulture, "The project \"{0}\" cannot be converted as it already version {1}",
                projectName, newInfo.VersionName);
            throw new ApplicationException(err);
        }

        // Later passes decide from settings.OldVersion and NewVersion, not from the file's version
        // text.
        version.InnerText = newInfo.Version;

        // convert references to usings if any
        if (settings.NewVersion <= SolutionVersion.VS2002 && settings.OldVersion >= SolutionVersion.VS2003 && (settings.Flags & SettingsFlags.SwapRefsAndUsings) != 0)
        {
            // Runs only for a 2003-or-later to 2002-or-earlier conversion with SwapRefsAndUsings;
            // the AssemblyReference elements are left in place and only their paths are copied
            // into stdafx.h.
            XmlNodeList references = doc.DocumentElement.SelectNodes("//References/AssemblyReference");

            if (references.Count > 0)
            {
                ArrayList libs = new ArrayList();

                // Each AssemblyReference needs a RelativePath attribute, or the InnerText read
                // throws.
                foreach (XmlNode reference in references)
                    libs.Add(reference.Attributes["RelativePath"].InnerText);

                settings.DumpBin.WriteLine("\tImporting references into stdafx.h...");
                ConvertReferencesToUsings(settings, libs, doc);
            }
        }

        // first remove or add nochkclr. as appropriate
        if((settings.Flags & SettingsFlags.FixNoCheckCLR) != 0)
        {
            // For a downgrade, the text "nochkclr.obj" is removed, so "a.lib nochkclr.obj" becomes
            // "a.lib ". For an upgrade, "a.lib" becomes "a.lib nochkclr.obj", and a tool with no
            // AdditionalDependencies gets one holding only nochkclr.obj.
            XmlNodeList tools = doc.DocumentElement.SelectNodes("//Tool[@Name='VCLinkerTool']");

            foreach(XmlNode tool in tools)
            {
                XmlAttribute additionalDependecies = tool.Attributes["AdditionalDependencies"];

                if(settings.NewVersion <= SolutionVersion.VS2002 && settings.OldVersion >= SolutionVersion.VS2003 && additionalDependecies != null)
                    additionalDependecies.InnerText = additionalDependecies.InnerText.Replace("nochkclr.obj", "");

                // The else binds to the inner null test, so a missing attribute is created only in
                // the upgrade case.
                if(settings.OldVersion <= SolutionVersion.VS2002 && settings.NewVersion >= SolutionVersion.VS2003)
                    if(additionalDependecies != null)
                    {
                        // The IndexOf test keeps a second run from appending nochkclr.obj twice.
                        if(additionalDependecies.InnerText.IndexOf("nochkclr.obj") == -1)
                            additionalDependecies.InnerText += " nochkclr.obj";
                    }
                    else
                    {
                        additionalDependecies = doc.CreateAttribute("AdditionalDependencies");
                        additionalDependecies.InnerText = "nochkclr.obj";
                        tool.Attributes.Append(additionalDependecies);
                    }
            }
        }

        // change all relative paths to start with .\\
        if((settings.Flags & SettingsFlags.ChangeRelativePaths) != 0)
        {
            // Example: "src\a.cpp" becomes ".\src\a.cpp", while "..\x.cpp" and ".\y.cpp" stay as
            // they are because they already start with '.'.
            XmlNodeList files = doc.DocumentElement.SelectNodes("//File[@RelativePath]");

            foreach (XmlNode file in files)
            {
                XmlAttribute relativePath = file.Attributes["RelativePath"];

                if (!relativePath.InnerText.StartsWith("."))
                    relativePath.InnerText = ".\\" + relativePath.InnerText;
            }
        }

        // remove all references to .resX
        if (settings.NewVersion <= SolutionVersion.VS2002)
        {
            // Matches are gathered first and removed in a second loop, so the document is not
            // changed while the selected list is walked.
            ArrayList files = new ArrayList();

            // Both tests are case-sensitive, so only names that contain and end with exactly
            // ".resX" are removed.
            XmlNodeList resXs = doc.DocumentElement.SelectNodes("//File[contains(@RelativePath, '.resX')]");

            foreach (XmlNode file in resXs)
            {
                XmlAttribute relativePath = file.Attributes["RelativePath"];

                if (!relativePath.InnerText.EndsWith(".resX"))  // ignore .resX.cs files
                    continue;

                files.Add(file);
            }

            foreach (XmlNode file in files)
                file.ParentNode.RemoveChild(file);
        }

        // remove any Win64 tags and configurations
        if (settings.NewVersion < SolutionVersion.VS2005)
        {
            // Only the first x64 Platform element is removed.
            XmlNode platform = doc.DocumentElement.SelectSingleNode("/VisualStudioProject/Platforms/Platform[@Name='x64']");
            if (platform != null)
                platform.ParentNode.RemoveChild(platform);

            ArrayList nodesToRemove = new ArrayList();

            // "Debug|x64" is removed, while a name that contains "|x64" but does not end with it
            // is kept.
            XmlNodeList configurations = doc.DocumentElement.SelectNodes("//Configuration[contains(@Name, '|x64')] | //FileConfiguration[contains(@Name, '|x64')]");

            foreach (XmlNode configuration in configurations)
            {
                XmlAttribute name = configuration.Attributes["Name"];

                if (!name.InnerText.EndsWith("|x64"))
                    continue;

                nodesToRemove.Add(configuration);
            }

            foreach (XmlNode node in nodesToRemove)
                node.ParentNode.RemoveChild(node);
        }

        // expand property sheets if any
        if(settings.NewVersion < SolutionVersion.VS2005)
        {
            // Sheets merge in listed order, and MergeNode keeps values the target already has. As
            // a result, the configuration's own values win, then earlier sheets, except for the
            // joined include, option and dependency lists.
            XmlNodeList configurations = doc.DocumentElement.SelectNodes("//Configuration");

            foreach(XmlNode configuration in configurations)
            {
                XmlAttribute attr = configuration.Attributes["InheritedPropertySheets"];

                if(attr != null)
                {
                    // Each entry is resolved against the project's folder by GetRealFileName.
                    string[] sheetFiles = attr.Value.Split(';');
                    foreach(string sheetFile in sheetFiles)
                    {
                        string fileName = Utility.GetRealFileName(Path.GetDirectoryName(settings.FileName), sheetFile);

                        // Only a missing file or folder is reported and skipped; other errors,
                        // such as malformed sheet XML, leave Convert before the Save.
                        try
                        {
                            settings.DumpBin.WriteLine("Merging property sheet \"{0}\"", fileName);

                            MergePropertySheet((XmlElement)configuration, fileName);
                        }
                        catch(System.IO.FileNotFoundException)
                        {
                            settings.DumpBin.WriteLine("File not found");
                        }
                        catch(System.IO.DirectoryNotFoundException)
                        {
                            settings.DumpBin.WriteLine("File not found");
                        }
                    }
                }

                // After merging, the sheet list is dropped, so the saved configuration holds the
                // merged values inline.
                configuration.Attributes.Remove(attr);
            }
        }

        // traverse .vsz files
        XmlNodeList vszFiles = doc.DocumentElement.SelectNodes("//File[contains(@RelativePath, '.vsz')]");

        // Runs for every direction and flag set; each .vsz file gets the same versions and flags,
        // so CreateBackups applies to it too.
        foreach (XmlNode file in vszFiles)
        {
            XmlAttribute relativePath = file.Attributes["RelativePath"];

            if (!relativePath.InnerText.EndsWith(".vsz"))  
                continue;

            string vszName = Utility.GetRealFileName(Path.GetDirectoryName(settings.FileName), relativePath.InnerText);

            try
            {
                string ext = Path.GetExtension(vszName);

                // The extension includes its dot, for example ".vsz".
                IFileConverter converter = ConverterFactory.Create(ext);

                Settings newSettings = new Settings(settings.OldVersion, settings.NewVersion, vszName, settings.Flags, settings.DumpBin);

                converter.Convert(newSettings);
            }
            catch(ApplicationException ex)
            {
                // VszFileConverter throws ApplicationException for targets above VS2003, so
                // upgrading to VS2005 prints one error per .vsz while the project itself still
                // converts.
                settings.DumpBin.WriteLine("\n\nError: {0}\n", ex.Message);
            }
            catch(Exception ex)
            {
                settings.DumpBin.WriteLine("\n\nUnexpected error occurred. Technical information follows:\n{0}\n", ex);
            }
        }

        // save all changes - done!
        doc.Save(settings.FileName);
    }

    /// <summary>
    /// Uses stdafx.h next to the project, creating and registering it first if absent. It collects
    /// the names already in #using lines, then appends a header block and a #using for each
    /// reference not already present, compared case-insensitively.
    /// </summary>
    private void ConvertReferencesToUsings(Settings settings, ArrayList references, XmlDocument doc)
    {
        string projectDirectory = Path.GetDirectoryName(settings.FileName);
        string stdafxName = Path.Combine(projectDirectory, "stdafx.h");

        if (!File.Exists(stdafxName))
        {
            settings.DumpBin.WriteLine("\nAdding precompiled header...");

            // New header is created only when missing, then registered under Header Files, or
            // under Files where there is no such filter, with UsePrecompiledHeader "3". This
            // assumes a compiler tool exists.
            StreamWriter s = new StreamWriter(stdafxName);
            s.WriteLine("#pragma once\n");
            s.Close();

            XmlNode headerFiles = doc.DocumentElement.SelectSingleNode("//Filter[@Name='Header Files']");
            if (headerFiles == null)
                headerFiles = doc.DocumentElement.SelectSingleNode("//Files");

            XmlElement file = doc.CreateElement("File");
            XmlAttribute relativePath = doc.CreateAttribute("RelativePath");
            relativePath.InnerText = ".\\stdafx.h";
            file.Attributes.Append(relativePath);
            headerFiles.AppendChild(file);

            XmlNode cppTool = doc.DocumentElement.SelectSingleNode("//Tool[@Name='VCCLCompilerTool']");
            // Only the first VCCLCompilerTool in document order gets UsePrecompiledHeader "3";
            // tools in other configurations are untouched.
            XmlAttribute usePch = cppTool.Attributes["UsePrecompiledHeader"];
            if (usePch == null)
            {
                usePch = doc.CreateAttribute("UsePrecompiledHeader");
                usePch.InnerText = "3";
                cppTool.Attributes.Append(usePch);
            }
            else
                usePch.InnerText = "3";
        }

        Hashtable libs = new Hashtable();

        StreamReader sr = new StreamReader(stdafxName);
        string line = null;

        // Collects names already in #using <...> lines, lowercased, so a re-run does not write
        // duplicates. A line with "#using" but no '<' and '>' after it, such as a comment, is
        // skipped, and a name repeated in the header is kept once.
        while((line = sr.ReadLine()) != null)
        {
          int idx = line.IndexOf("#using");
          if(idx != -1)
          {
              idx = line.IndexOf("<", idx);
              int endIdx = idx == -1 ? -1 : line.IndexOf(">", idx);

              if(endIdx == -1)
                  continue;

              // Example: "#using <mscorlib.dll>" gives idx at '<' and endIdx at '>', so the name
              // is "mscorlib.dll".
              string name = line.Substring(idx+1, endIdx-idx-1);

              libs[name.ToLower()] = null;
          }
        }
        sr.Close();

        // The file is opened for appending, so the comment block is added on every run, even when
        // no new #using lines follow.
        StreamWriter sw = new StreamWriter(stdafxName, true);

        sw.WriteLine();
        sw.WriteLine("///");
        sw.WriteLine("/// References, imported from the VC++ 2003 project");
        sw.WriteLine("///");

        for (int i = 0; i < references.Count; i++)
            if (!libs.ContainsKey(((string)references[i]).ToLower()))
                sw.WriteLine("#using <{0}>", references[i]);

        sw.Close();
    }

    /// <summary>
    /// The enum value is the array index: Invalid gives null and NullReferenceException, and values
    /// above VS2008 give IndexOutOfRangeException.
    /// </summary>
    private static ProjectInfo GetProjectInfo(SolutionVersion solVersion)
    {
        ProjectInfo pi = ProjectsInfo[(int)solVersion];
        Debug.Assert(pi.SolVersion == solVersion);
        return pi;
    }
}
