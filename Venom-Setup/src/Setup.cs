/*
 * Shows a small installer window whose button unpacks an embedded zip into a new temp folder and
 * runs the bundled PowerShell script on a worker thread, turning a failure into a German message
 * in the status label. Started with --verify, it only checks that the embedded zip holds three
 * required entries and exits with 0 or 1 without showing a window. A busy flag shared by the click
 * handler and FormClosing keeps the window open while the install runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Installs Venom Amt for the current Windows user, without administrator privileges.
/// </summary>
internal static class Setup
{
    private static Stream Resource(string name)
    {
        // Looks up the resource under the fixed "Venom.Setup." prefix, so "payload.zip" is read as
        // "Venom.Setup.payload.zip"; a missing resource yields a null stream.
        return typeof(Setup).Assembly.GetManifestResourceStream("Venom.Setup." + name);
    }

    // Extracts the fixed, compile-time payload with protection against zip-path traversal.
    private static void Extract(string target)
    {
        using (var package = Resource("payload.zip"))
        using (var archive = new ZipArchive(package, ZipArchiveMode.Read))
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Rejects any entry with a folder part, such as "bin/app.exe" whose Name is
                // "app.exe", and folder entries such as "docs/" whose Name is empty.
                if (entry.FullName != entry.Name || string.IsNullOrEmpty(entry.Name))
                    throw new InvalidDataException("Ungültige Installationsdatei.");
                using var source = entry.Open();
                // File.Create overwrites, so two entries with the same name leave the later one's
                // contents.
                using var output = File.Create(Path.Combine(target, entry.Name));
                source.CopyTo(output);
            }
    }

    private static void Install()
    {
        // The 32-digit GUID gives each run its own staging folder, so a leftover folder from an
        // earlier run is never reused.
        string stage = Path.Combine(Path.GetTempPath(), "Venom-Setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            Extract(stage);
            string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            string args = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + Path.Combine(stage, "Install-Venom.ps1") + "\" -Update";
            var startInfo = new ProcessStartInfo(powershell, args)
            {
                WorkingDirectory = stage,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(startInfo))
            {
                // Standard error is read to the end before waiting, so the script cannot stall on
                // a full pipe while this thread waits for it to exit.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // The first matching phrase in the script's error output picks the message; any
                // other nonzero exit gets the general message.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(error.Contains("Installation erneut starten") ? "Bitte Venom Amt schließen und erneut installieren." : error.Contains("neuere Version") ? "Eine neuere Version ist bereits installiert." : "Windows konnte Venom Amt nicht vollständig installieren.");
            }
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot replace the install result or its
            // exception.
            try { Directory.Delete(stage, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Returns 0 only if all three entries exist; a missing resource or unreadable zip throws
        // and returns 1.
        if (args.Contains("--verify"))
            try { using var package = Resource("payload.zip"); using var archive = new ZipArchive(package, ZipArchiveMode.Read); return archive.GetEntry("Venom-Amt.exe") != null && archive.GetEntry("Install-Venom.ps1") != null && archive.GetEntry("venom.ico") != null ? 0 : 1; }
            catch { return 1; }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var setup = new Form { Text = "Venom Amt installieren", StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(560, 320), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, BackColor = Color.FromArgb(246, 245, 247), Font = new Font("Segoe UI", 10) };
        // These streams stay open until Main returns, because Image.FromStream needs its stream
        // for as long as the image is used.
        using var icon = Resource("venom.ico");
        using var iconImage = new Icon(icon);
        using var logo = Resource("logo.png");
        using var image = Image.FromStream(logo);
        setup.Icon = iconImage;

        var header = new Panel { Location = new Point(0, 0), Size = new Size(560, 117), BackColor = Color.FromArgb(17, 26, 16) };
        header.Controls.Add(new PictureBox { Location = new Point(24, 22), Size = new Size(70, 70), SizeMode = PictureBoxSizeMode.Zoom, Image = image });
        header.Controls.Add(new Label { Location = new Point(108, 24), AutoSize = true, Text = "Venom Stadtbüro", Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = Color.White });
        header.Controls.Add(new Label { Location = new Point(111, 73), AutoSize = true, Text = "Windows-Version 4.2.1", ForeColor = Color.FromArgb(170, 255, 124) });
        setup.Controls.Add(header);

        setup.Controls.Add(new Label { Location = new Point(28, 139), Size = new Size(502, 62), Text = "Installiert das Venom-Stadtbüro in deinem Windows-Konto und legt eine Verknüpfung im Startmenü an." });
        var status = new Label { Location = new Point(28, 202), Size = new Size(502, 25), Text = "Bereit zur Installation" };
        setup.Controls.Add(status);
        var button = new Button { Location = new Point(28, 247), Size = new Size(146, 41), Text = "Installieren", BackColor = Color.FromArgb(155, 30, 48), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        setup.AcceptButton = button; setup.Controls.Add(button);
        bool busy = false;
        setup.FormClosing += (sender, e) => { if (busy) e.Cancel = true; };
        button.Click += async (sender, e) =>
        {
            busy = true; button.Enabled = false; status.Text = "Installation läuft …";
            // The flag is cleared before Close, or the FormClosing handler would cancel it; on
            // failure the message is shown and the button is enabled again for another try.
            try { await Task.Run(Install); busy = false; setup.Close(); }
            catch (Exception error) { status.Text = error.Message; button.Enabled = true; }
            finally { busy = false; }
        };
        Application.Run(setup);
        // Returns 0 whenever the window closes, whatever the install's outcome.
        return 0;
    }
}
