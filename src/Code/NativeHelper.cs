/*
 * Wraps the Win32 calls the app needs for three jobs. A named, paging-file-backed memory section
 * in the session's Local namespace serves as a single-instance lock: AcquireMutex creates it and
 * stores the owner's process id, GetMutexProcess opens the same name and reads that id back, and
 * ReleaseMutex closes the owner's handle. GetTaskBarPos reads the taskbar edge and rectangle from
 * a hand-built APPBARDATA buffer, using offsets the static constructor chooses for the process
 * bitness. GetLogicPixels reads the screen DPI.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace SolvoNo
{
    public class NativeHelper
    {
        #region 常量
        public const int ERROR_ALREADY_EXISTS = 183;

        public const uint PAGE_READWRITE = 0x04;
        public const uint FILE_MAP_READ = 0x04;
        public const uint FILE_MAP_WRITE = 0x02;

        public const uint ABM_GETTASKBARPOS = 0x00000005;
        public static readonly int APPBARDATA_SIZE;
        public static readonly int APPBARDATA_OFFSET_UEDGE;
        public static readonly int APPBARDATA_OFFSET_RC;

        public const int LOGPIXELSX = 88; /* Logical pixels/inch in X */
        public const int LOGPIXELSY = 90; /* Logical pixels/inch in Y */

        #endregion 常量

        #region 静态构造函数
        static NativeHelper()
        {
            // Offsets follow APPBARDATA's layout (cbSize, hWnd, uCallbackMessage, uEdge, RECT rc,
            // lParam). For 32-bit, 4+4+4 puts uEdge at 12 and rc at 16, and 16+16+4 gives 36. For
            // 64-bit, hWnd is 8-aligned, so 4+4 padding+8+4 puts uEdge at 20 and rc at 24, and
            // 24+16+8 gives 48.
            if (IntPtr.Size == 4)
            { //32位程序
                APPBARDATA_SIZE = 36;
                APPBARDATA_OFFSET_UEDGE = 12;
                APPBARDATA_OFFSET_RC = 16;
            }
            else
            { //64位程序
                APPBARDATA_SIZE = 48;
                APPBARDATA_OFFSET_UEDGE = 20;
                APPBARDATA_OFFSET_RC = 24;
            }
        }
        #endregion 静态构造函数

        #region 外部方法
        [DllImport("kernel32.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern bool GetModuleFileName(IntPtr hModule, StringBuilder strbuf, int bufsize);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        [DllImport("kernel32.dll",SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern IntPtr OpenFileMapping(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, UIntPtr dwNumberOfBytesToMap);

        [DllImport("kernel32.dll")]
        internal static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32.dll")]
        internal static extern bool CloseHandle(IntPtr hObject);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);

        [DllImport("gdi32.dll")]
        internal static extern int GetDeviceCaps(IntPtr hDc, int nIndex);

        [DllImport("shell32.dll")]
        internal static extern UIntPtr SHAppBarMessage(uint dwMessage, IntPtr pData);
        #endregion 外部方法

        /// <summary>
        /// 获取可执行文件的名称
        /// </summary>
        /// <returns></returns>
        public static string GetExeFileName()
        {
            StringBuilder strbuf = new StringBuilder(2048);
            // A zero module handle means the running process's own executable. Paths longer than
            // the 2048-character buffer come back truncated.
            GetModuleFileName(IntPtr.Zero, strbuf, strbuf.Capacity);
            return strbuf.ToString();
        }

        /// <summary>
        /// 获得唯一互斥锁。
        /// <para>若同名的互斥锁已经存在，则返回值为System.IntPtr.Zero,否则返回创建的互斥锁</para>
        /// </summary>
        /// <param name="mutexname"></param>
        /// <returns></returns>
        public static IntPtr AcquireMutex(string mutexname)
        {
            // A handle of -1 backs the section with the paging file instead of a disk file. Four
            // bytes hold exactly one Int32 process id.
            IntPtr hMutex = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, PAGE_READWRITE, 0, 4, @"Local\" + mutexname);

            // If the name is already taken, CreateFileMapping still returns a handle to the
            // existing section and sets ERROR_ALREADY_EXISTS. SetLastError = true on the import is
            // what makes GetLastWin32Error reliable here. Closing that handle drops only this
            // process's reference, so the other instance keeps the lock.
            if (hMutex == IntPtr.Zero ||
                Marshal.GetLastWin32Error() == ERROR_ALREADY_EXISTS)
            { //互斥锁已经存在
                if (hMutex != IntPtr.Zero)
                { //互斥锁已经存在
                    CloseHandle(hMutex);
                }
                return IntPtr.Zero;
            }

            IntPtr lpData = MapViewOfFile(hMutex, FILE_MAP_READ | FILE_MAP_WRITE, 0, 0, new UIntPtr(4));
            if (lpData == IntPtr.Zero)
            {
                CloseHandle(hMutex);
                return IntPtr.Zero;
            }

            // Storing the id lets a second instance find the first through GetMutexProcess.
            // Unmapping the view does not close the section: the returned handle keeps it alive
            // until ReleaseMutex.
            Marshal.WriteInt32(lpData, Process.GetCurrentProcess().Id);
            UnmapViewOfFile(lpData);

            //成功获得互斥锁
            return hMutex;
        }

        /// <summary>
        /// 获得创建了阐述名互斥锁的进程的ipd（创建了互斥体的进程一定存在）。
        /// <para>若返回值为0则表示不存在同名互斥锁。</para>
        /// <para>现代win32操作系统必须是win2000及其以后的系统</para>
        /// </summary>
        /// <param name="mutexname"></param>
        /// <returns></returns>
        public static int GetMutexProcess(string mutexname)
        {
            // Open fails, returning zero, when no live process holds a handle to a section of this
            // name.
            IntPtr hMutex = OpenFileMapping(FILE_MAP_READ, false, @"Local\" + mutexname);

            if (hMutex == IntPtr.Zero)
            { //不存在同名互斥锁
                return 0;
            }

            IntPtr lpData = MapViewOfFile(hMutex, FILE_MAP_READ, 0, 0, new UIntPtr(4));
            if (lpData == IntPtr.Zero)
            {
                CloseHandle(hMutex);
                return 0;
            }

            // Reads the process id that AcquireMutex wrote at offset 0.
            int pid = Marshal.ReadInt32(lpData);

            UnmapViewOfFile(lpData);

            //成功读取进程ID
            CloseHandle(hMutex);

            return pid;
        }


        /// <summary>
        /// 释放AcquireMutex创建的互斥锁
        /// </summary>
        /// <param name="mutex"></param>
        public static bool ReleaseMutex(IntPtr mutex)
        {
            return CloseHandle(mutex);
        }

        /// <summary>
        /// 获取任务栏的位置和大小
        /// </summary>
        /// <param name="abe"></param>
        /// <param name="rc"></param>
        /// <returns></returns>
        public static bool GetTaskBarPos(ref AppBarEdge abe, ref Rect rc)
        {
            IntPtr lpData = Marshal.AllocHGlobal(APPBARDATA_SIZE);

            // The first field, cbSize, must carry the bitness-specific struct size for the shell
            // to accept the buffer.
            Marshal.WriteInt32(lpData, APPBARDATA_SIZE);

            // A zero result means the taskbar position could not be read. In that case abe and rc
            // are left unchanged.
            if (SHAppBarMessage(ABM_GETTASKBARPOS, lpData) == UIntPtr.Zero)
            {
                Marshal.FreeHGlobal(lpData);
                return false;
            }

            abe = (AppBarEdge)Marshal.ReadInt32(lpData, APPBARDATA_OFFSET_UEDGE);
            // RECT holds left, top, right, bottom, so width and height are differences. For
            // example, left 0 and right 1920 give a width of 1920.
            rc.X = Marshal.ReadInt32(lpData, APPBARDATA_OFFSET_RC);
            rc.Y = Marshal.ReadInt32(lpData, APPBARDATA_OFFSET_RC + 4);
            rc.Width = Marshal.ReadInt32(lpData, APPBARDATA_OFFSET_RC + 8) - rc.X;
            rc.Height = Marshal.ReadInt32(lpData, APPBARDATA_OFFSET_RC + 12) - rc.Y;

            Marshal.FreeHGlobal(lpData);

            return true;
        }

        public static bool GetLogicPixels(out int x, out int y)
        {
            //取系统的DPI
            IntPtr hDc = GetDC(IntPtr.Zero);
            // Without a screen DC the method reports the default 96 DPI (100% scaling) and returns
            // false, so callers still get usable values.
            if (hDc == IntPtr.Zero)
            {
                x = 96;
                y = 96;

                return false;
            }

            // The results are logical pixels per inch; for example, 144 corresponds to 150%
            // scaling.
            x = GetDeviceCaps(hDc, LOGPIXELSX);
            y = GetDeviceCaps(hDc, LOGPIXELSY);

            // The DC came from GetDC with a null window, so it is released with the same null
            // window handle.
            ReleaseDC(IntPtr.Zero, hDc);

            return true;
        }
    }
}
