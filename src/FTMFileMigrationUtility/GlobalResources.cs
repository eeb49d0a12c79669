using System.IO;

namespace FTMFileMigrationUtility
{
    /// <summary>
    /// The empty template databases of each FTM version. Here every version has the same tables,
    /// so all of them give one embedded file, keyed with the newer database phrase.
    /// </summary>
    internal static class GlobalResources
    {
        private static byte[] EmptyDatabase
        {
            get
            {
                using (Stream stream = typeof(GlobalResources).Assembly.GetManifestResourceStream("FTMFileMigrationUtility.EmptyDatabase.vdb3"))
                {
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    return data;
                }
            }
        }

        internal static byte[] Mac2008r0
        {
            get { return EmptyDatabase; }
        }

        internal static byte[] Mac2009
        {
            get { return EmptyDatabase; }
        }

        internal static byte[] Mac2010
        {
            get { return EmptyDatabase; }
        }

        internal static byte[] Mac2011
        {
            get { return EmptyDatabase; }
        }

        internal static byte[] Mac2012
        {
            get { return EmptyDatabase; }
        }

        internal static byte[] Win2010
        {
            get { return EmptyDatabase; }
        }

        internal static byte[] Win2012
        {
            get { return EmptyDatabase; }
        }
    }
}
