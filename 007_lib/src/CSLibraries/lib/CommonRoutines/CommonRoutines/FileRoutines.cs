/*
 * Wraps kernel32 file calls for path joining, directory creation and removal, listing a
 * directory's subdirectories or files, raw handle opening and file deletion. All paths are
 * backslash-separated strings passed straight to the Unicode API. Listing reports a failed search
 * by returning an empty list, while the create and delete helpers throw a Win32Exception built
 * from the last Win32 error. GetFileHandle returns an unowned handle that the caller must close,
 * either by wrapping it in a SafeFileHandle or through CloseFileHandle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CommonRoutines
{
    public static class FileRoutines
    {
        /// <summary>
        /// Mirrors the native find-data record with sequential layout and Unicode strings so
        /// FindFirstFileW and FindNextFileW can fill it. The two name fields are fixed inline
        /// character buffers that the marshaller turns into strings holding only the entry's name,
        /// not its path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WIN32_FIND_DATA
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr FindFirstFileW(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool FindNextFileW(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FindClose(IntPtr hFindFile);

        /// <summary>
        /// SetLastError keeps the native error code, so Marshal.GetLastWin32Error can read it after
        /// a call returns false.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateDirectoryW(string DirectoryName, IntPtr SecurityAttributes);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool RemoveDirectoryW(string DirectoryName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFileW(string FileName, UInt32 DesiredAccess, UInt32 ShareMode, IntPtr SecurityAttributes, UInt32 CreateDisposition, UInt32 Flags, IntPtr TemplateHandle);

        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern bool DeleteFileW(string FileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern void CloseHandle(IntPtr handle);

        /// <summary>
        /// Joins with one backslash unless dir is empty or already ends in one: (C:\a, b) and
        /// (C:\a\, b) both give C:\a\b, and ("", b) gives b. dirOrFile is appended as given.
        /// </summary>
        public static string CombinePath(string dir, string dirOrFile)
        {
            string res = dir;
            if (res.Length > 0 && res[res.Length- 1] != '\\')
                res = res + "\\" + dirOrFile;
            else
                res = res + dirOrFile;
            return res;

        }

        /// <summary>
        /// Drops characters from the end until a backslash is last, keeping that backslash:
        /// C:\a\b.txt gives C:\a\. A path already ending in a backslash comes back unchanged, and
        /// one with no backslash becomes empty.
        /// </summary>
        public static string GetDirectoryName(string path)
        {
            string res = path;
            while(res.Length > 0 && res[res.Length - 1] != '\\')
                res = res.Remove(res.Length - 1);
            return res;

        }
        
        public static bool CreateDirectory(string dir)
        {
            // Walks upward to the deepest existing ancestor. Each pass strips trailing
            // backslashes, probes the name with FindFirstFileW, and on failure cuts back to the
            // previous backslash. Only the tail is ever removed, so the result stays a prefix of
            // dir, which the rebuild loop below relies on.
            string firstExistingName = dir;
            bool found = false;
            WIN32_FIND_DATA findData = new WIN32_FIND_DATA();
            IntPtr res = new IntPtr(-1);
            while (!found && firstExistingName.Length > 0)
            {
                firstExistingName = firstExistingName.TrimEnd(new char[] { '\\' });
                IntPtr hRes = FindFirstFileW(firstExistingName, out findData);
                if (!res.Equals(hRes))
                {
                    found = true;
                    FindClose(hRes);
                }
                else
                {
                    while (firstExistingName.Length > 0 && firstExistingName[firstExistingName.Length - 1] != '\\')
                        firstExistingName = firstExistingName.Remove(firstExistingName.Length - 1);
                }
            }
            // Appends one segment of dir plus its following backslash per pass and creates each
            // prefix, ignoring error 183 (already exists). Example: for C:\x\y\z with only C:\x
            // present, the probes of C:\x\y\z and C:\x\y fail and C:\x succeeds. CreateDirectoryW
            // is then called on C:\x\ (already exists), C:\x\y\ and C:\x\y\z, and the loop stops
            // once the built name equals dir.
            int i = firstExistingName.Length;
            while (firstExistingName != dir)
            {
                while (i < dir.Length && dir[i] != '\\')
                {
                    firstExistingName = firstExistingName + new string(dir[i], 1);
                    i++;
                }
                if (i < dir.Length)
                {
                    firstExistingName = firstExistingName + new string(dir[i], 1);
                    i++;
                }
                if(!CreateDirectoryW(firstExistingName, IntPtr.Zero))
                {
                    int error = Marshal.GetLastWin32Error();
                    if(error != 183)
                        throw new Win32Exception(error);
                }
            }
            return true;
        }

        /// <summary>
        /// The Win32 call removes only an empty directory; any failure throws with the native error
        /// code.
        /// </summary>
        public static bool DeleteDirectory(string directoryName)
        {
            if(!RemoveDirectoryW(directoryName))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return true;
        }


        /// <summary>
        /// Returns bare names of immediate subdirectories by searching *.* and keeping entries with
        /// attribute bit 0x10, without the . and .. entries.
        /// </summary>
        public static List<string> GetDirectories(string parentDir)
        {
            List<string> results = new List<string>();
            WIN32_FIND_DATA findData = new WIN32_FIND_DATA();
            IntPtr findHandle = FindFirstFileW(CombinePath(parentDir, "*.*"), out findData);
            IntPtr invalidHandleValue = new IntPtr(-1);
            if (!findHandle.Equals(invalidHandleValue))
            {
                do
                {
                    if ((findData.dwFileAttributes & 0x10) == 0x10 && findData.cFileName!="." && findData.cFileName!="..")
                        results.Add(findData.cFileName);
                }
                while (FindNextFileW(findHandle, out findData));
            }
            FindClose(findHandle);
            return results;
        }

        /// <summary>
        /// Returns bare names of non-directory entries matching the wildcard mask, so an exact file
        /// name also serves as a mask.
        /// </summary>
        public static List<string> GetFiles(string parentDir, string fileMask)
        {
            List<string> results = new List<string>();
            WIN32_FIND_DATA findData = new WIN32_FIND_DATA();
            IntPtr findHandle = FindFirstFileW(CombinePath(parentDir, fileMask), out findData);
            IntPtr invalidHandleValue = new IntPtr(-1);
            if (!findHandle.Equals(invalidHandleValue))
            {
                do
                {
                    if ((findData.dwFileAttributes & 0x10) != 0x10)
                        results.Add(findData.cFileName);
                }
                while (FindNextFileW(findHandle, out findData));
            }
            FindClose(findHandle);
            return results;
        }

        /// <summary>
        /// Opens with share mode 0, so no other open of the file succeeds until this handle closes.
        /// Writing uses GENERIC_WRITE with CREATE_ALWAYS, which creates or truncates; reading uses
        /// GENERIC_READ with OPEN_EXISTING, which fails for a missing file. Failure yields
        /// INVALID_HANDLE_VALUE, which callers detect through SafeFileHandle.IsInvalid.
        /// </summary>
        public static IntPtr GetFileHandle(string fileName, bool write)
        {
            uint access = 0;
            uint disp = 0;
            uint flags = 0x00000080;
            if (write)
            {
                access = 0x40000000;
                disp = 2;
            }
            else
            {
                access = 0x80000000;
                disp = 3;
            }
            return CreateFileW(fileName, access, 0, IntPtr.Zero, disp, flags, IntPtr.Zero);
                
        }

        public static void CloseFileHandle(IntPtr handle)
        {
            CloseHandle(handle);
        }

        /// <summary>
        /// Throws a Win32Exception with the native code when deletion fails.
        /// </summary>
        public static bool DeleteFile(string fileName)
        {
            if(!DeleteFileW(fileName))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return true;
        }
    }
}
