/*
 * Runs a Windows setup flow that reads a server base URL from assembly metadata, falling back to a
 * built-in production origin, rejects any origin outside a two-host allow-list, and asks the user
 * to confirm in a message box. On confirmation it extracts an embedded PowerShell bootstrap script
 * and a public key file into a fresh temporary folder. It then runs Windows PowerShell on that
 * script with the URL, key path and stable channel, and writes the child's exit code and output to
 * a UTF-8 log under local application data. The process exit code distinguishes cancellation,
 * startup failure and the script's own result, and the temporary folder is removed afterwards in
 * every case.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace GadgetArena.Setup;

internal static class Program
{
    private const string ProductName = "Gadget Arena";
    private const string ProductionServerBaseUrl = "https://api.release-origin.example";
    /// <summary>
    /// Win32 MessageBox style flags, combined with bitwise OR at the call sites.
    /// </summary>
    private const uint MbOkCancel = 0x00000001;
    private const uint MbIconInformation = 0x00000040;
    private const uint MbIconError = 0x00000010;
    /// <summary>
    /// Value MessageBoxW returns when the user presses OK.
    /// </summary>
    private const int IdOk = 1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    [STAThread]
    private static int Main()
    {
        try
        {
            string serverBaseUrl = EmbeddedServerBaseUrl();
            // Validation runs before any prompt or file work, so a bad origin ends setup with exit
            // code 1 through the catch below.
            ValidateServerBaseUrl(serverBaseUrl);
            int confirmation = MessageBoxW(
                0,
                "Install the Gadget Arena Windows client?\n\nThe setup downloads and verifies the current signed release. It may take a few minutes.",
                "Gadget Arena Setup",
                MbOkCancel | MbIconInformation);
            if (confirmation != IdOk)
            {
                // Cancelling returns 1223 rather than 1, so callers can tell it apart from a
                // startup failure.
                return 1223;
            }

            return RunInstaller(serverBaseUrl);
        }
        catch (Exception exception)
        {
            MessageBoxW(0, $"Setup could not start.\n\n{exception.Message}", "Gadget Arena Setup", MbIconError);
            return 1;
        }
    }

    private static int RunInstaller(string serverBaseUrl)
    {
        // A new GUID folder per run keeps extraction paths unique, which ExtractResource's
        // CreateNew mode depends on.
        string temporaryRoot = Path.Combine(Path.GetTempPath(), $"GadgetArenaSetup-{Guid.NewGuid():N}");
        string installerDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductName,
            "Installer");
        Directory.CreateDirectory(temporaryRoot);
        Directory.CreateDirectory(installerDataRoot);
        // The log name has one-second resolution, so two runs in the same second write to the same
        // file and the later one overwrites it.
        string logPath = Path.Combine(installerDataRoot, $"setup-{DateTime.UtcNow:yyyyMMdd-HHmmss}.log");

        try
        {
            string bootstrapPath = Path.Combine(temporaryRoot, "bootstrap.ps1");
            string keyPath = Path.Combine(temporaryRoot, "release-public-key.json");
            ExtractResource("GadgetArena.Setup.bootstrap.ps1", bootstrapPath);
            ExtractResource("GadgetArena.Setup.release-public-key.json", keyPath);

            string powerShellPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32",
                "WindowsPowerShell",
                "v1.0",
                "powershell.exe");
            // Output redirection requires UseShellExecute to be false, and the explicit System32
            // path avoids resolving powershell.exe through PATH.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = powerShellPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = temporaryRoot,
                ArgumentList =
                {
                    "-NoLogo",
                    "-NoProfile",
                    "-NonInteractive",
                    "-ExecutionPolicy",
                    "Bypass",
                    "-File",
                    bootstrapPath,
                    "-ServerBaseUrl",
                    serverBaseUrl,
                    "-ReleasePublicKeyPath",
                    keyPath,
                    "-ReleaseChannel",
                    "stable",
                },
            }) ?? throw new InvalidOperationException("Windows PowerShell could not be started.");
            // Both pipes are drained asynchronously before waiting, so a child that fills one pipe
            // buffer cannot block while the parent waits for exit.
            Task<string> stdout = process.StandardOutput.ReadToEndAsync();
            Task<string> stderr = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            Task.WaitAll(stdout, stderr);

            string log = new StringBuilder()
                .AppendLine($"Gadget Arena setup started (UTC): {DateTime.UtcNow:O}")
                .AppendLine($"ServerBaseUrl: {serverBaseUrl}")
                .AppendLine($"Exit code: {process.ExitCode}")
                .AppendLine()
                .AppendLine(stdout.Result)
                .AppendLine(stderr.Result)
                .ToString();
            // Writing without a byte order mark keeps the log plain UTF-8.
            File.WriteAllText(logPath, log, new UTF8Encoding(false));

            // Any nonzero script exit is passed through unchanged as this process's exit code.
            if (process.ExitCode == 0)
            {
                MessageBoxW(0, "Gadget Arena was installed successfully.\n\nOpen a new PowerShell or Command Prompt window and run: ga status", "Gadget Arena Setup", MbIconInformation);
                return 0;
            }

            MessageBoxW(0, $"Installation failed and was rolled back.\n\nDiagnostic log:\n{logPath}", "Gadget Arena Setup", MbIconError);
            return process.ExitCode;
        }
        finally
        {
            try
            {
                // Runs on success, failure and exceptions alike, and any deletion error is ignored
                // so it cannot replace the real outcome.
                Directory.Delete(temporaryRoot, recursive: true);
            }
            catch
            {
                // Best-effort removal of extracted setup files.
            }
        }
    }

    private static string EmbeddedServerBaseUrl()
    {
        // SingleOrDefault throws if the metadata key appears twice, which Main reports as a
        // startup failure; a missing key selects the production origin.
        return Assembly.GetExecutingAssembly()
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .SingleOrDefault(attribute => attribute.Key == "ServerBaseUrl")
                ?.Value
            ?? ProductionServerBaseUrl;
    }

    /// <summary>
    /// Accepts only a bare HTTPS origin: an explicit port 443 still counts as default, but any
    /// other port, a path such as /v1, a query, a fragment or user info makes the value malformed.
    /// </summary>
    private static void ValidateServerBaseUrl(string value)
    {
        // Requiring an exact origin (rather than an arbitrary suffix match)
        // prevents other subdomains from being treated as approved.
        bool malformed = !Uri.TryCreate(value, UriKind.Absolute, out Uri? parsedServer)
            || parsedServer.Scheme != Uri.UriSchemeHttps
            || !parsedServer.IsDefaultPort
            || parsedServer.AbsolutePath != "/"
            || !string.IsNullOrEmpty(parsedServer.Query)
            || !string.IsNullOrEmpty(parsedServer.Fragment)
            || !string.IsNullOrEmpty(parsedServer.UserInfo);
        // The null-forgiving operator is sound because parsedServer is only read when parsing
        // succeeded.
        bool approved = !malformed && parsedServer!.Host is "api.release-origin.example" or "dev.release-origin.example";
        if (malformed || !approved)
        {
            throw new InvalidOperationException("This setup was not built for an approved Gadget Arena server origin.");
        }
    }

    /// <summary>
    /// CreateNew throws if the destination already exists, and a missing resource throws with its
    /// name; flushing to disk makes the file complete before PowerShell reads it.
    /// </summary>
    private static void ExtractResource(string resourceName, string destination)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Setup resource is missing: {resourceName}");
        using FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.CopyTo(output);
        output.Flush(flushToDisk: true);
    }
}
