/*
 * Wraps the native GetDiskFreeSpaceEx call from coredll and returns its three byte counts for a
 * directory in one struct.
 */
using System.Runtime.InteropServices;


namespace SOMAWP7
{
    class SpaceData
    {
        [DllImport("coredll")]
        private static extern bool GetDiskFreeSpaceEx (string directoryName, ref long freeBytesAvailable, ref long totalBytes, ref long totalFreeBytes);
        
        public struct DiskFreeSpace
        {
            public long FreeBytesAvailable;
            public long TotalBytes;
            public long TotalFreeBytes;
        } 

        public static DiskFreeSpace GetDiskFreeSpace(string directoryName)
        {
            DiskFreeSpace dfs = new DiskFreeSpace(); 
            // The struct starts zeroed, and its fields are passed by reference for the native call
            // to fill. The bool result is not checked, so callers get whatever values end up in
            // the fields.
            SpaceData.GetDiskFreeSpaceEx(directoryName, ref dfs.FreeBytesAvailable, ref dfs.TotalBytes, ref dfs.TotalFreeBytes);
            return dfs;
        }
    }
}
