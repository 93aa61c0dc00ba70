using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class Launcher
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Configure(IntPtr value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Interpreter(int argc, IntPtr argv);

    private static T Function<T>(IntPtr library, string symbol) where T : class
    {
        IntPtr address = GetProcAddress(library, symbol);
        if (address == IntPtr.Zero) { throw new InvalidOperationException("Eksik çalışma zamanı bileşeni: " + symbol); }
        return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Set before any window exists so taskbar grouping uses this ID.
            SetCurrentProcessExplicitAppUserModelID("LorbeRio.Simulator");
            string application = AppDomain.CurrentDomain.BaseDirectory;
            string home = Path.Combine(application, @"runtime\python");
            string script = Path.Combine(application, @"tools\camera_simulator\simulator.py");
            if (!File.Exists(script))
            {
                script = Path.GetFullPath(Path.Combine(application, @"..\simulator.py"));
                // The fallback needs exactly one argument, naming an existing Python home folder.
                if (args.Length != 1 || !Directory.Exists(args[0]) || !File.Exists(script))
                {
                    throw new FileNotFoundException("Simülatör çalışma dosyası bulunamadı.");
                }
                home = Path.GetFullPath(args[0]);
            }

            string runtime = Path.Combine(home, "python312.dll");
            // Flag 0x8 is LOAD_WITH_ALTERED_SEARCH_PATH, so the DLL's own dependencies are
            // resolved from its folder rather than the launcher's.
            IntPtr library = LoadLibraryEx(runtime, IntPtr.Zero, 0x00000008);
            if (library == IntPtr.Zero) { throw new InvalidOperationException("Python 3.12 x64 çalışma zamanı yüklenemedi (" + Marshal.GetLastWin32Error() + ")."); }

            string[] pythonArguments = {
                Path.Combine(home, "pythonw.exe"), "-E", "-s", "-B", script
            };
            IntPtr homeText = Marshal.StringToHGlobalUni(home);
            // One extra slot holds the terminating null pointer of argv.
            IntPtr argv = Marshal.AllocHGlobal((pythonArguments.Length + 1) * IntPtr.Size);
            // Entries start as zero, so if an allocation throws, the cleanup frees only the
            // strings already made.
            IntPtr[] nativeArguments = new IntPtr[pythonArguments.Length];
            try
            {
                for (int index = 0; index < pythonArguments.Length; index++)
                {
                    nativeArguments[index] = Marshal.StringToHGlobalUni(pythonArguments[index]);
                    Marshal.WriteIntPtr(argv, index * IntPtr.Size, nativeArguments[index]);
                }
                Marshal.WriteIntPtr(argv, pythonArguments.Length * IntPtr.Size, IntPtr.Zero);

                Function<Configure>(library, "Py_SetPythonHome")(homeText);
                Function<Configure>(library, "Py_SetProgramName")(nativeArguments[0]);
                // Python home and program name must be set before Py_Main starts the interpreter.
                // Py_Main's return value becomes the process exit code.
                return Function<Interpreter>(library, "Py_Main")(pythonArguments.Length, argv);
            }
            finally
            {
                // The strings are freed only after Py_Main returns, because the interpreter keeps
                // using them while it runs.
                foreach (IntPtr memory in nativeArguments) { if (memory != IntPtr.Zero) { Marshal.FreeHGlobal(memory); } }
                Marshal.FreeHGlobal(argv);
                Marshal.FreeHGlobal(homeText);
            }
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "LorbeRio Simulator", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
