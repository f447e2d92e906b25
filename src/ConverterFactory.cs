/*
 * Maps a file extension, compared case-insensitively, to the converter for that file type. Any
 * other extension throws ApplicationException, which Main reports as an error with exit code 1.
 */
using System;
using System.Globalization;

public static class ConverterFactory
{
    public static IFileConverter Create(string ext)
    {
        switch (ext.ToLowerInvariant())
        {
            case ".vcproj":
                return new VCProjectConverter();
            case ".vbproj":
                return new VBProjectConverter();
            case ".vsz":
                return new VszFileConverter();
        }

        string err = string.Format(CultureInfo.CurrentCulture, "Files with the extension \"{0}\" cannot be converted.", ext);
        throw new ApplicationException(err);
    }
}
