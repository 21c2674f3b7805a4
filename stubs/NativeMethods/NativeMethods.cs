// Stand-in for the Windows API calls of src/Emergency/NativeMethods.cs on non-Windows builds:
// free space comes from DriveInfo, which resolves the drive of any folder, and there is no window
// to bring to the front.
using System;
using System.IO;

namespace Emergency {
   static class NativeMethods {
      public static bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes) {
         string folder = lpDirectoryName.Replace('\\', Path.DirectorySeparatorChar);
         lpFreeBytesAvailable = lpTotalNumberOfBytes = lpTotalNumberOfFreeBytes = 0;
         if (!Directory.Exists(folder)) { return false; }
         DriveInfo drive = new DriveInfo(folder);
         lpFreeBytesAvailable = (ulong)drive.AvailableFreeSpace;
         lpTotalNumberOfBytes = (ulong)drive.TotalSize;
         lpTotalNumberOfFreeBytes = (ulong)drive.TotalFreeSpace;
         return true;
      }

      public static bool SetForegroundWindow(IntPtr hWnd) {
         return false;
      }
   }
}
