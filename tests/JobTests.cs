using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Mono puts LocalApplicationData, and so Setup's InstallDir, below XDG_DATA_HOME: each test gets a
// folder of its own there. The variable is the process's, so the tests stay in one class, run in turn.
public class JobTests
{
    /// <summary>
    /// Setup's members are non-public, so the tests reach them through reflection on this assembly.
    /// </summary>
    static readonly Assembly Setup = Assembly.Load("Setup");
    readonly string data = Path.Combine(Path.GetTempPath(), "lorberio-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// This must match Setup's InstallDir once XDG_DATA_HOME points at data.
    /// </summary>
    string InstallDir => Path.Combine(data, "Programs", "LorbeRio CCTV Simulatörü");

    public JobTests() { Directory.CreateDirectory(data); Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }

    static object Call(string method, params object[] args)
    {
        // The exception is unwrapped so that Assert.Throws sees the type the method threw.
        try { return Setup.GetType("Setup").GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    static Control Field(Form form, string name) => (Control)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

    // Setup's window, once it is open; the previous one is closed first.
    static Form Window(Form previous)
    {
        while (Application.OpenForms.Count == 0 || Application.OpenForms[0] == previous) Thread.Sleep(50);
        return Application.OpenForms[0];
    }

    static string Submit(Form form, string firm, string address)
    {
        Func<string> state = () => Field(form, "state").Text;
        // Invoke runs the delegate on the thread that owns the form.
        form.Invoke((Action)delegate { Field(form, "company").Text = firm; Field(form, "email").Text = address; ((Button)Field(form, "install")).PerformClick(); });
        // The loop polls for at most 1200 × 100 ms, which is two minutes, while the installing
        // text is shown.
        for (int wait = 0; wait < 1200 && (string)form.Invoke(state) == "CCTV Simulation kuruluyor…"; wait++) Thread.Sleep(100);
        return (string)form.Invoke(state);
    }

    static (int, string) Run(string file, string arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process process = Process.Start(start))
        {
            // Standard output is read to the end before WaitForExit, so a full pipe cannot block
            // the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }

    string Registrations()
    {
        string folder = Path.Combine(InstallDir, "tools", "camera_simulator");
        // Registration writes text files beside the script. Their contents are joined for a single
        // Contains check.
        return string.Concat(Directory.GetFiles(folder, "*.txt").Select(File.ReadAllText));
    }

    [Fact]
    public void InstallFromTheWindowThenOpenTheSimulator()
    {
        // Setup's Main, started twice as a user starts the program. One thread runs both, since
        // Mono's WinForms hands every await back to the thread that showed the first window.
        Thread thread = new Thread(() => { Call("Main", (object)new string[0]); Call("Main", (object)new string[0]); });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Form form = Window(null);
        // "ops@acme" has no dot after the @, so validation fails and nothing is installed.
        Assert.Equal("Firma adını ve e-posta adresini kontrol edin.", Submit(form, "Acme", "ops@acme"));
        Assert.False(Directory.Exists(InstallDir));
        Assert.Equal("Kurulum tamamlandı.", Submit(form, "Acme", "ops@acme.com"));
        Assert.Equal("Simülatörü aç", Field(form, "install").Text);
        foreach (string line in File.ReadAllLines(Path.Combine(InstallDir, "package-manifest.sha256")))
            Assert.True(File.Exists(Path.Combine(InstallDir, line.Split('\t')[2])), line);
        Assert.Contains("Acme\tops@acme.com", Registrations());
        // After an install, this click starts the simulator and closes the window, which lets the
        // first Main return and the second one start.
        form.Invoke((Action)((Button)Field(form, "install")).PerformClick);

        // A second install of the same package over the first: Windows Installer's maintenance run.
        form = Window(form);
        Assert.Equal("Kurulum tamamlandı.", Submit(form, "Beta", "it@beta.com"));
        form.Invoke((Action)form.Close);
        // Both Main calls must return within 10 seconds of the final close.
        Assert.True(thread.Join(10000));
    }

    [Fact]
    public void ExtractWritesTheCheckedPackageOnce()
    {
        string path = Path.Combine(data, "package.msi");
        Assert.Equal(0, Run(Setup.Location, "--extract-msi \"" + path + "\"").Item1);
        string hash = (string)Setup.GetType("PackageMetadata").GetField("MsiSha256").GetRawConstantValue();
        Assert.Equal(hash, Call("Hash", path));
        // The second run must fail, and the unchanged hash shows the first file was not
        // overwritten.
        Assert.NotEqual(0, Run(Setup.Location, "--extract-msi \"" + path + "\"").Item1);
        Assert.Equal(hash, Call("Hash", path));
    }

    [Fact]
    public void LauncherRunsTheSimulator()
    {
        Call("Install", "Acme", "ops@acme.com");
        string launcher = Path.Combine(InstallDir, "LorbeRio Simulator.exe");
        (int exit, string output) = Run(launcher, "");
        Assert.Equal(0, exit);
        Assert.Contains("Acme", output);

        // The development layout: the launcher one folder below simulator.py, the Python home as its argument.
        string bin = Directory.CreateDirectory(Path.Combine(data, "dev", "bin")).FullName;
        File.Copy(Path.Combine(InstallDir, "tools", "camera_simulator", "simulator.py"), Path.Combine(data, "dev", "simulator.py"));
        File.Copy(launcher, Path.Combine(bin, "LorbeRio Simulator.exe"));
        (exit, output) = Run(Path.Combine(bin, "LorbeRio Simulator.exe"), "\"" + Path.Combine(InstallDir, "runtime", "python") + "\"");
        Assert.Equal(0, exit);
        Assert.Contains("CCTV Simulation", output);
    }

    [Fact]
    public void VerifyManifestRefusesWhatDoesNotMatch()
    {
        Directory.CreateDirectory(InstallDir);
        File.WriteAllText(Path.Combine(InstallDir, "a.txt"), "abc");
        File.WriteAllText(Path.Combine(data, "Programs", "b.txt"), "abc");
        string hash = (string)Call("Hash", Path.Combine(InstallDir, "a.txt"));
        Action<string> verify = manifest => { File.WriteAllText(Path.Combine(InstallDir, "package-manifest.sha256"), manifest); Call("VerifyManifest"); };
        // These cases cover a hash that does not match, a length of 4 for a 3-byte file, a path
        // that climbs out of InstallDir, and a manifest with only blank lines.
        foreach (string bad in new[] { new string('0', 64) + "\t3\ta.txt", hash + "\t4\ta.txt", hash + "\t3\t../b.txt", "\n \n" })
            Assert.Throws<InvalidDataException>(() => verify(bad));
        // The leading blank line is skipped, and the single valid entry passes.
        verify("\n" + hash + "\t3\ta.txt\n");
    }
}
