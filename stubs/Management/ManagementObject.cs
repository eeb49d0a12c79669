// Stand-in for WMI's System.Management (a Windows service; Mono leaves it unimplemented): the free space of
// the drive named by a Win32_LogicalDisk path, taken from System.IO.DriveInfo. Only what Zipper calls.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObject
    {
        private string deviceId;
        private Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <param name="path">Win32_LogicalDisk.DeviceID='C:'</param>
        public ManagementObject(string path)
        {
            deviceId = path.Substring(path.IndexOf('\'') + 1).TrimEnd('\'');
        }

        public void Get()
        {
            properties["FreeSpace"] = new DriveInfo(Path.GetPathRoot(deviceId)).AvailableFreeSpace;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }
}
