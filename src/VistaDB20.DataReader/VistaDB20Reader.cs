namespace VistaDB20.DataReader
{
    public delegate void ThreadCallBack(int process, string text);

    /// <summary>
    /// Reads a Windows-side database: the same engine's files as VistaDB30Reader
    /// </summary>
    public class VistaDB20Reader : VistaDBReader.VistaDB30Reader
    {
        /// <param name="databaseName">The database file</param>
        /// <param name="cipherType">The cipher of the file</param>
        /// <param name="callBack">Progress of the work</param>
        public VistaDB20Reader(string databaseName, int cipherType, ThreadCallBack callBack)
            : base(databaseName, callBack == null ? null : new VistaDBReader.ThreadCallBack(callBack))
        {
        }
    }
}
