using System;
using System.IO;

namespace FTP_Library
{
    internal static class SystemUtils
    {
        /// <summary>
        /// Free bytes on the drive that holds Path, or -1 when it can't tell.
        /// </summary>
        public static long GetDiskFreeBytes(string Path)
        {
            try
            {
                return new DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(Path))).AvailableFreeSpace;
            }
            catch
            {
                return -1;
            }
        }

        // Stand-in: on the handheld these kept the device awake during a transfer through its
        // power management, which this machine has not; here they do nothing.
        public static void DisableDeviceSleep()
        {
        }

        public static void EnableDeviceSleep()
        {
        }
    }
}
