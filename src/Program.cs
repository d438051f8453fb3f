/*
 * Starts the Windows Forms app only after finding and preloading the native SDR libraries. Main
 * calls NativeProbe.Initialize before any form exists, so DllImport bindings that name a module,
 * such as "rtlsdr" or "sdrplay_api", resolve to modules already in the process. Initialize builds
 * one ordered, de-duplicated list of existing folders and searches it for each driver DLL. It
 * loads each DLL it finds by full path and records, in static properties, the folder, a ready flag
 * and a joined status line; RtlSdrSource.ListDevices checks RtlReady before touching the library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ScopeViewApp.Radio;

namespace ScopeViewApp
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread in a single-threaded apartment for COM-based features
        /// such as common dialogs and the clipboard.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // This must run first: a DllImport type used before its module is loaded would fall
            // back to the default DLL search and could fail or bind the wrong file.
            NativeProbe.Initialize();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// Loads SDR DLL folders before any DllImport type is used.
    /// </summary>
    static class NativeProbe
    {
        /// <summary>
        /// Returns IntPtr.Zero on failure; SetLastError keeps the Win32 error for
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Adds one folder to the search path for later name-based loads; each call replaces the
        /// folder set by the previous call.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Each folder stays null when no search folder holds that DLL, and each Ready flag stays
        /// false unless LoadLibrary returned a handle.
        /// </summary>
        public static string RtlFolder { get; private set; }
        public static string SdrPlayFolder { get; private set; }
        public static string MirSdrFolder { get; private set; }
        public static bool RtlReady { get; private set; }
        public static bool SdrPlayReady { get; private set; }
        public static bool MirSdrReady { get; private set; }
        public static string Status { get; private set; }

        public static void Initialize()
        {
            // Collects one "label: folder" entry per library that loaded; these entries become
            // Status.
            var found = new List<string>();
            string[] dirs = BuildSearchDirs();

            // The first matching folder in search order wins, so a copy next to the executable
            // takes precedence over installed copies.
            RtlFolder = FindFolderWith(dirs, "rtlsdr.dll");
            if (!string.IsNullOrEmpty(RtlFolder))
            {
                // Helper modules are loaded first from the same folder, so when rtlsdr.dll
                // resolves its own imports it finds them already loaded. Missing names are skipped
                // and load failures are ignored.
                LoadSiblings(RtlFolder, "libusb-1.0.dll", "libusb-1.0-0.dll", "pthreadVC2.dll", "pthreadGC2.dll");
                // The import name is "rtlsdr", which only a module named rtlsdr.dll answers, so that
                // file is loaded by full path. RtlReady is true only if LoadLibrary returned a handle.
                RtlReady = LoadFromFolder(RtlFolder, "rtlsdr.dll");
                if (RtlReady)
                {
                    // Only the RTL folder becomes the DLL directory, so anything loaded later by
                    // bare name can also be found there.
                    SetDllDirectory(RtlFolder);
                    found.Add("RTL-SDR: " + RtlFolder);
                }
            }

            // The SDRplay and Mirics searches run whatever the RTL result was; each library gets
            // its own folder and flag.
            SdrPlayFolder = FindFolderWith(dirs, "sdrplay_api.dll");
            if (!string.IsNullOrEmpty(SdrPlayFolder))
            {
                SdrPlayReady = LoadFromFolder(SdrPlayFolder, "sdrplay_api.dll");
                if (SdrPlayReady)
                    found.Add("sdrplay_api: " + SdrPlayFolder);
            }

            MirSdrFolder = FindFolderWith(dirs, "mir_sdr_api.dll");
            if (!string.IsNullOrEmpty(MirSdrFolder))
            {
                MirSdrReady = LoadFromFolder(MirSdrFolder, "mir_sdr_api.dll");
                if (MirSdrReady)
                    found.Add("mir_sdr_api: " + MirSdrFolder);
            }

            // With nothing loaded, Status is a fixed hint message. Otherwise the entries are
            // joined, e.g. "RTL-SDR: C:\app  |  sdrplay_api: C:\api".
            if (found.Count == 0)
                Status = "未找到 rtlsdr.dll / sdrplay_api.dll / mir_sdr_api.dll。请把 DLL 放到本程序目录，或安装 SDR# / SDRplay API / 17xx 插件用的 Mirics API。";
            else
                Status = string.Join("  |  ", found.ToArray());
        }

        /// <summary>
        /// Order matters because FindFolderWith takes the first hit: application folder and its
        /// native and architecture subfolders, fixed local folders, the registry install folder,
        /// Program Files locations, then PATH entries. AddDir drops folders that don't exist and
        /// repeats.
        /// </summary>
        static string[] BuildSearchDirs()
        {
            var dirs = new List<string>();

            AddDir(dirs, AppDomain.CurrentDomain.BaseDirectory);
            AddDir(dirs, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native"));
            // IntPtr.Size is 8 only in a 64-bit process, so the subfolder matches the process
            // bitness that the native DLL must share.
            AddDir(dirs, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, IntPtr.Size == 8 ? "x64" : "x86"));

            AddDir(dirs, @"C:\CursorProj\bin\sdr#1331++");
            AddDir(dirs, @"C:\CursorProj\bin\sdr#1732");
            AddDir(dirs, @"C:\CursorProj\bin\SDRSharp_v1732-unpacked");
            AddDir(dirs, @"C:\CursorProj\SDRSharp.ScopeView");
            AddMiricsInstallDir(dirs);

            // In a 32-bit process both folders can resolve to the same path, and AddDir drops the
            // duplicate.
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string arch = IntPtr.Size == 8 ? "x64" : "x86";

            AddDir(dirs, Path.Combine(pf, "SDRplay", "API", arch));
            AddDir(dirs, Path.Combine(pf86, "SDRplay", "API", arch));
            AddDir(dirs, Path.Combine(pf, "SDRplay", "API"));
            AddDir(dirs, Path.Combine(pf86, "SDRplay", "API"));

            // MiricsSDR/17xx Setup Utility 安装路径
            AddDir(dirs, Path.Combine(pf86, "MiricsSDR", "API", "x86"));
            AddDir(dirs, Path.Combine(pf, "MiricsSDR", "API", "x86"));
            AddDir(dirs, Path.Combine(pf86, "MiricsSDR", "API"));
            AddDir(dirs, Path.Combine(pf, "MiricsSDR", "API"));

            // PATH entries come last. They are split on ';' with empty pieces removed, and each is
            // trimmed; AddDir skips malformed or missing ones.
            string pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(pathEnv))
            {
                string[] parts = pathEnv.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++)
                    AddDir(dirs, parts[i].Trim());
            }

            return dirs.ToArray();
        }

        /// <summary>
        /// Reads Install_Dir from the HKLM MiricsSDR key. A missing key, a missing value or any
        /// exception adds nothing. It also appends the x86 subfolder to this process's PATH, so
        /// later name-based loads can search it.
        /// </summary>
        static void AddMiricsInstallDir(List<string> dirs)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key =
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\MiricsSDR\API", false))
                {
                    if (key == null) return;
                    string inst = key.GetValue("Install_Dir") as string;
                    if (string.IsNullOrEmpty(inst)) return;
                    AddDir(dirs, Path.Combine(inst, "x86"));
                    // In a 32-bit process this is the same path as the x86 line above, and AddDir
                    // ignores it.
                    AddDir(dirs, Path.Combine(inst, IntPtr.Size == 8 ? "x64" : "x86"));
                    AddDir(dirs, inst);
                    try
                    {
                        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                        Environment.SetEnvironmentVariable("PATH", path + Path.PathSeparator + Path.Combine(inst, "x86"));
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Normalizes to a full path, with relative paths resolved against the current directory.
        /// Paths that throw or don't exist are dropped. The case-insensitive duplicate check keeps
        /// the first position a folder took.
        /// </summary>
        static void AddDir(List<string> dirs, string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            try { dir = Path.GetFullPath(dir); } catch { return; }
            if (!Directory.Exists(dir)) return;
            for (int i = 0; i < dirs.Count; i++)
                if (string.Equals(dirs[i], dir, StringComparison.OrdinalIgnoreCase))
                    return;
            dirs.Add(dir);
        }

        /// <summary>
        /// Folder order wins over name order: the first folder holding any of the names is
        /// returned.
        /// </summary>
        static string FindFolderWith(string[] dirs, params string[] names)
        {
            // Returns null when no folder holds any of the names; Initialize tests the result with
            // IsNullOrEmpty.
            for (int d = 0; d < dirs.Length; d++)
                for (int n = 0; n < names.Length; n++)
                    if (File.Exists(Path.Combine(dirs[d], names[n])))
                        return dirs[d];
            return null;
        }

        /// <summary>
        /// The return values are discarded, so a missing or failing helper module doesn't stop the
        /// main library load.
        /// </summary>
        static void LoadSiblings(string folder, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
                LoadFromFolder(folder, names[i]);
        }

        /// <summary>
        /// Returns false for a missing file or a zero handle. The handle isn't stored or freed, so
        /// the module stays loaded for the life of the process.
        /// </summary>
        static bool LoadFromFolder(string folder, string name)
        {
            string full = Path.Combine(folder, name);
            if (!File.Exists(full)) return false;
            return LoadLibrary(full) != IntPtr.Zero;
        }
    }
}
