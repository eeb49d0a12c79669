/*
 * Maps each FTMVersion to and from the version text stored in a database's Setting table, picks
 * the database phrase for a version, and builds the media folder path beside a data file. The
 * version mapping is not one-to-one: two enum values write the same text, so reading it back can
 * give a different value.
 */
using System;
using System.IO;

namespace VDB3DBStructure
{
    /// <summary>
    /// Windows versions first, then the Mac ones; OptionsPage lists them in this order, oldest
    /// first.
    /// </summary>
    public enum FTMVersion
    {
        FTM2008,
        FTM2010,
        FTM2011,
        FTM2012,
        Mac1,
        FTMMac2
    }

    /// <summary>
    /// The versions kept in a database's Setting table (Name = 'FileVersion'), the database phrases and the media folder
    /// </summary>
    public static class FTMVersionHelper
    {
        #region Constants
        /// <summary>
        /// The one text for both FTM 2008 and 2009 files.
        /// </summary>
        public const string FTM2008_2009FileVersion = "2008";
        public const string FTM2010FileVersion = "2010";
        public const string FTM2011FileVersion = "2011";
        public const string FTM2012FileVersion = "2012";
        public const string Mac1FileVersion = "Mac1";

        /// <summary>
        /// The database phrases, the oldest first
        /// </summary>
        private static readonly string[] passwords = { "FTM File Migration 2008", "FTM File Migration 2012" };
        #endregion

        /// <summary>
        /// FTM2012, FTMMac2 and any value outside the enum all reach the default branch.
        /// </summary>
        public static string GetVersionString(FTMVersion version)
        {
            switch (version)
            {
                case FTMVersion.FTM2008:
                    return FTM2008_2009FileVersion;
                case FTMVersion.FTM2010:
                    return FTM2010FileVersion;
                case FTMVersion.FTM2011:
                    return FTM2011FileVersion;
                case FTMVersion.Mac1:
                    return Mac1FileVersion;
                default:
                    // FTMMac2 files keep the FTM 2012 version
                    return FTM2012FileVersion;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match; "2012" always gives FTM2012, never FTMMac2, so FTMMac2 does
        /// not round-trip. Any other text, null included, throws ArgumentException.
        /// </summary>
        public static FTMVersion GetVersionEnum(string version)
        {
            switch (version)
            {
                case FTM2008_2009FileVersion:
                    return FTMVersion.FTM2008;
                case FTM2010FileVersion:
                    return FTMVersion.FTM2010;
                case FTM2011FileVersion:
                    return FTMVersion.FTM2011;
                case FTM2012FileVersion:
                    return FTMVersion.FTM2012;
                case Mac1FileVersion:
                    return FTMVersion.Mac1;
            }
            throw new ArgumentException("Unknown file version: " + version, "version");
        }

        /// <summary>
        /// Only 0 and 1 are valid; other indexes throw IndexOutOfRangeException.
        /// </summary>
        public static string GetPassword(int index)
        {
            return passwords[index];
        }

        public static string GetPassword(FTMVersion version)
        {
            // FTM2012 and FTMMac2 use the newer phrase at index 1, every other version the older
            // one at index 0.
            return GetPassword(version == FTMVersion.FTM2012 || version == FTMVersion.FTMMac2 ? 1 : 0);
        }

        /// <summary>
        /// The media folder of a data file: "&lt;folder of the file&gt;/&lt;file name without extension&gt; Media"
        /// </summary>
        public static string GetMediaDirectory(string dataFile)
        {
            // Example: "C:\Trees\Family.ftm" gives "C:\Trees\Family Media".
            return Path.Combine(Path.GetDirectoryName(dataFile), Path.GetFileNameWithoutExtension(dataFile) + " Media");
        }
    }
}
