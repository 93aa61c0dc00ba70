/*
 * Runs a per-user installer window that asks for a firm name and an e-mail address, validates
 * them, then installs on a worker task. The install unpacks an embedded MSI into a temporary
 * folder, checks its SHA-256, runs msiexec, and checks every installed file against a manifest. It
 * then passes the firm and address to the bundled Python simulator for registration and leaves
 * that simulator running to send pending data. The shared static ExitCode carries an install
 * failure out of the form to Main's return value. With the arguments "--extract-msi <path>", Main
 * only writes out the checked MSI and shows no window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Mail;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class Setup : Form
{
    const string Product = "LorbeRio CCTV Simulatörü";
    static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Product);
    static int ExitCode;
    readonly TextBox company = new TextBox();
    readonly TextBox email = new TextBox();
    readonly Label state = new Label();
    readonly Button install = new Button();
    bool busy, finished;

    /// <summary>
    /// Takes ForeColor from the form at the time of the call, so captions are white only because
    /// the constructor sets ForeColor before it creates them.
    /// </summary>
    Label Caption(string value, int x, int y, int width, int size)
    {
        Label l = new Label { Text = value, Left = x, Top = y, Width = width, Height = 32, ForeColor = ForeColor, Font = new Font("Segoe UI", size) };
        Controls.Add(l);
        return l;
    }

    Setup()
    {
        Text = Product + " Kurulumu";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(585, 310);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Color.FromArgb(20, 29, 37);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);
        PictureBox logo = new PictureBox { Left = 25, Top = 18, Width = 106, Height = 40, SizeMode = PictureBoxSizeMode.Zoom };
        logo.Image = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("logo"));
        Controls.Add(logo);
        Caption("CCTV Simulation", 148, 19, 420, 16);
        Caption("Sürüm " + BuildMetadata.Version, 150, 51, 350, 9);
        Caption("Firma adı", 28, 91, 510, 10);
        Caption("E-posta adresi", 28, 161, 510, 10);
        company.SetBounds(28, 120, 526, 31);
        email.SetBounds(28, 190, 526, 31);
        Controls.Add(company);
        Controls.Add(email);
        state.SetBounds(28, 245, 360, 50);
        state.ForeColor = Color.LightSteelBlue;
        Controls.Add(state);
        install.SetBounds(402, 242, 152, 40);
        install.Text = "Kaydol ve kur";
        install.BackColor = Color.FromArgb(63, 93, 116);
        install.ForeColor = Color.White;
        Controls.Add(install);
        AcceptButton = install;
        install.Click += Clicked;
        // Refuses to close the window while an install runs, so the worker task is never cut off
        // with the form gone.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
    }

    /// <summary>
    /// The same button first installs and then, once finished is set, launches the installed
    /// program and closes the window.
    /// </summary>
    async void Clicked(object sender, EventArgs e)
    {
        if (finished) { Process.Start(Path.Combine(InstallDir, "LorbeRio Simulator.exe")); Close(); return; }
        string firm = company.Text.Trim(), address = email.Text.Trim();
        try
        {
            if (firm.Length < 2 || firm.Length > 160 || address.Length > 254 || new MailAddress(address).Address != address || !Regex.IsMatch(address, @"^[^\s@<>]+@[^\s@<>]+\.[^\s@<>]+$")) throw new FormatException();
        }
        catch { state.Text = "Firma adını ve e-posta adresini kontrol edin."; return; }
        // Fields stay disabled until the outcome is known, so the values passed to Install cannot
        // change mid-run.
        busy = true; install.Enabled = false; company.Enabled = email.Enabled = false;
        state.Text = "CCTV Simulation kuruluyor…";
        try
        {
            await Task.Run(delegate { Install(firm, address); });
            finished = true; install.Text = "Simülatörü aç"; state.Text = "Kurulum tamamlandı.";
        }
        catch (Exception ex)
        {
            // Leaves the fields editable and re-enables the button in finally, so the user can
            // correct input and try again.
            ExitCode = 1;
            state.Text = ex.Message;
            company.Enabled = email.Enabled = true;
        }
        finally { busy = false; install.Enabled = true; }
    }

    static string Quote(string value) { return "\"" + value + "\""; }

    static string Hash(string path)
    {
        // Returns lowercase hex without dashes, so callers' expected hashes must be lowercase to
        // compare equal.
        using (SHA256 sha = SHA256.Create()) using (FileStream f = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }

    static void Extract(string resource, string dest, string expected)
    {
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        {
            if (input == null) throw new InvalidDataException("Kurulum kaynağı eksik: " + resource);
            // CreateNew throws if dest already exists, so the extract never overwrites a file.
            using (FileStream output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write)) input.CopyTo(output);
        }
        // The hash is checked after writing, so a mismatch throws and leaves the written file in
        // place for the caller to delete.
        if (Hash(dest) != expected) throw new InvalidDataException("Kurulum kaynağı doğrulanamadı: " + resource);
    }

    static int Run(string file, string arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo(file, arguments);
        start.UseShellExecute = false; start.CreateNoWindow = true;
        using (Process process = Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
    }

    static void VerifyManifest()
    {
        string manifest = Path.Combine(InstallDir, "package-manifest.sha256");
        if (!File.Exists(manifest)) throw new InvalidDataException("Paket manifesti eksik.");
        // The trailing separator stops a sibling such as "...\ProductX\file" from passing the
        // prefix test for "...\Product".
        string root = Path.GetFullPath(InstallDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        int count = 0;
        foreach (string line in File.ReadAllLines(manifest, Encoding.UTF8))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Each line is "hash<TAB>length<TAB>relative path". A limit of 3 keeps any further
            // tabs inside the path.
            string[] parts = line.Split(new char[] { '\t' }, 3);
            long length;
            if (parts.Length != 3 || parts[0].Length != 64 || !long.TryParse(parts[1], out length)) throw new InvalidDataException("Paket manifesti bozuk.");
            // A path like "../other/x" resolves outside root and is rejected by the StartsWith
            // test below.
            string fullPath = Path.GetFullPath(Path.Combine(InstallDir, parts[2].Replace('/', Path.DirectorySeparatorChar)));
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath) || new FileInfo(fullPath).Length != length || Hash(fullPath) != parts[0]) throw new InvalidDataException("Kurulan paket doğrulanamadı: " + parts[2]);
            count++;
        }
        // An empty manifest, or one with only blank lines, proves nothing and is treated as a
        // failure.
        if (count == 0) throw new InvalidDataException("Paket manifesti boş.");
    }

    static ProcessStartInfo Python(string arg, bool input)
    {
        string python = Path.Combine(InstallDir, @"runtime\python\python.exe");
        string script = Path.Combine(InstallDir, @"tools\camera_simulator\simulator.py");
        // -E ignores PYTHON* environment variables, -s skips the user site-packages, and -B writes
        // no .pyc files.
        ProcessStartInfo start = new ProcessStartInfo(python, "-E -s -B " + Quote(script) + " " + arg);
        start.WorkingDirectory = InstallDir; start.UseShellExecute = false; start.CreateNoWindow = true; start.RedirectStandardInput = input;
        return start;
    }

    static void Install(string firm, string address)
    {
        // A unique folder per run, so CreateNew in Extract does not collide with earlier runs.
        string work = Path.Combine(Path.GetTempPath(), "LorbeRio-" + Guid.NewGuid().ToString("N"));
        // The log lies outside work, so it survives the cleanup below and can be named in error
        // messages.
        string log = Path.Combine(Path.GetTempPath(), "LorbeRio-Simulator-MSI-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".log");
        Directory.CreateDirectory(work);
        string msi = Path.Combine(work, "LorberioSimulator.msi");
        Exception failure = null;
        try
        {
            Extract("package", msi, PackageMetadata.MsiSha256);
            string msiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            string install = "/i " + Quote(msi) + " /passive /norestart /L*V " + Quote(log);
            int result = Run(msiexec, install);
            // Windows Installer returns 1638 when another version of the product is already
            // installed, so the retry reinstalls every feature with REINSTALLMODE=vamus: v runs
            // from the new package and re-caches it, and amus overwrites the files that are there.
            if (result == 1638) result = Run(msiexec, install + " REINSTALL=ALL REINSTALLMODE=vamus");
            // Code 3010 means success with a restart needed, so it counts as installed.
            if (result != 0 && result != 3010) throw new Exception("Windows Installer çıkış kodu: " + result + ". Ayrıntılı günlük: " + log);
            string cli = Path.Combine(InstallDir, @"tools\camera_simulator\simulator.py");
            string runtime = Path.Combine(InstallDir, @"runtime\python\python312.dll");
            if (!File.Exists(cli) || !File.Exists(runtime)) throw new Exception("Kurulum dosyaları eksik. Simülatör kurulumu tamamlanamadı.");
            VerifyManifest();
            using (Process register = Process.Start(Python("--register-stdin", true)))
            {
                // Firm and address go through standard input, one per line, not on the command
                // line.
                byte[] data = Encoding.UTF8.GetBytes(firm + "\n" + address + "\n");
                register.StandardInput.BaseStream.Write(data, 0, data.Length);
                register.StandardInput.Close(); register.WaitForExit();
                if (register.ExitCode != 0) throw new Exception("Firma kaydı tamamlanamadı. Kurulumu tekrar açın.");
            }
            // Starts the sender without waiting. The using only releases the process handle.
            using (Process.Start(Python("--send-pending", false))) { }
        }
        catch (Exception ex) { failure = ex; }
        finally
        {
            // Temporary package cleanup must never mask an install failure and
            // must not leave the temp folder full of large MSI copies.
            try { if (Directory.Exists(work)) Directory.Delete(work, true); }
            catch (Exception ex) { if (failure == null) failure = new Exception("Geçici kurulum dosyaları temizlenemedi.", ex); }
        }
        // Failures are rethrown only after cleanup. The log path is added when the log exists and
        // is not already in the message.
        if (failure != null)
        {
            if (File.Exists(log) && failure.Message.IndexOf(log, StringComparison.OrdinalIgnoreCase) < 0) throw new Exception(failure.Message + " Ayrıntılı günlük: " + log, failure);
            throw failure;
        }
        // On success the log is dropped. A locked or protected log is left behind rather than
        // failing a completed install.
        try { if (File.Exists(log)) File.Delete(log); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Writes the checked MSI to the given path with no window. Extract's exceptions are not
        // caught here.
        if (args.Length == 2 && args[0] == "--extract-msi") {
            Extract("package", Path.GetFullPath(args[1]), PackageMetadata.MsiSha256);
            return 0;
        }
        Application.EnableVisualStyles();
        Application.Run(new Setup());
        // Returns 1 once any install attempt has failed during the session, otherwise 0.
        return ExitCode;
    }
}

/// <summary>
/// The version text shown under the title in the window.
/// </summary>
internal static class BuildMetadata
{
    public const string Version = "1.0.38";
}
