/*
 * Installs, registers and removes a per-user copy of the app under LocalAppData\Programs\EVRAVEX.
 * InstallAsync extracts the embedded zip into a staging folder, swaps it in with the old copy kept
 * as a backup, then adds shortcuts, an uninstall entry and the web-view runtime. Uninstall runs in
 * two processes: BeginUninstall starts a temp copy of itself, and that copy waits for the first
 * process, removes everything and schedules its own deletion. Every recursive delete first passes
 * ValidateInstallTarget, which pins the path to the one fixed folder.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;

namespace Evravex.Windows.Setup;

internal static class InstallerOperations
{
    /// <summary>
    /// Lives under HKEY_CURRENT_USER, so registering and removing need no elevation.
    /// </summary>
    private const string UninstallRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EVRAVEX";
    private const string WebViewClientId = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    /// <summary>
    /// With a null new name, MoveFileEx deletes the file at the next reboot instead of moving it.
    /// </summary>
    private const int MoveFileDelayUntilReboot = 0x00000004;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string existingFileName, string? newFileName, int flags);

    /// <summary>
    /// WINTRUST_ACTION_GENERIC_VERIFY_V2: Authenticode, the file's hash against its signature.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int Size;
        public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr FileInfo;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProviderFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }

    /// <summary>
    /// Normalised once with GetFullPath, so comparisons against it in ValidateInstallTarget and
    /// RunUninstallWorker match exact full paths.
    /// </summary>
    public static string InstallDirectory { get; } = Path.GetFullPath(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "EVRAVEX"));

    public static string AppExecutable => Path.Combine(InstallDirectory, "EVRAVEX.exe");

    public static async Task InstallAsync(bool desktopShortcut, Action<string> status)
    {
        ValidateInstallTarget(InstallDirectory);
        // Sibling folders, e.g. ...\Programs\EVRAVEX.installing and
        // ...\Programs\EVRAVEX.previous. Leftovers from an interrupted run are cleared first.
        var staging = InstallDirectory + ".installing";
        var backup = InstallDirectory + ".previous";
        DeleteKnownDirectory(staging);
        DeleteKnownDirectory(backup);
        Directory.CreateDirectory(staging);

        try
        {
            status("Extraindo aplicativo…");
            await using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("EVRAVEX.Payload.zip")
                   ?? throw new InvalidOperationException("O instalador não contém o aplicativo."))
            {
                ZipFile.ExtractToDirectory(payload, staging, overwriteFiles: true);
            }

            // The zip must contain the app at its root; shortcuts and the uninstall entry point at
            // this name.
            if (!File.Exists(Path.Combine(staging, "EVRAVEX.exe")))
            {
                throw new InvalidDataException("O executável do EVRAVEX não foi encontrado no pacote.");
            }

            // The running installer becomes the uninstaller, so the same executable handles the
            // /uninstall arguments later.
            File.Copy(Environment.ProcessPath ?? throw new InvalidOperationException("Instalador sem caminho executável."),
                Path.Combine(staging, "EVRAVEX.Uninstall.exe"), overwrite: true);

            // The old copy is renamed rather than deleted, so it can be restored if a later step
            // throws.
            if (Directory.Exists(InstallDirectory))
            {
                Directory.Move(InstallDirectory, backup);
            }
            Directory.Move(staging, InstallDirectory);

            status("Criando atalhos…");
            CreateShortcuts(desktopShortcut);
            RegisterUninstall();

            status("Preparando componentes...");
            var webView2Ready = await EnsureWebView2Async();
            // The backup is removed only after every step succeeded.
            DeleteKnownDirectory(backup);
            status(webView2Ready ? "Instalação concluída." : "Aplicativo instalado. Um componente será preparado no primeiro uso.");
        }
        catch
        {
            DeleteKnownDirectory(staging);
            // Restoring happens only when the install folder is missing, which means the failure
            // came before or during the swap. Once the new folder is in place, it stays.
            if (!Directory.Exists(InstallDirectory) && Directory.Exists(backup))
            {
                Directory.Move(backup, InstallDirectory);
            }
            throw;
        }
    }

    public static void BeginUninstall(bool silent)
    {
        ValidateInstallTarget(InstallDirectory);
        var current = Environment.ProcessPath ?? throw new InvalidOperationException("Desinstalador sem caminho.");
        // The uninstaller runs from inside the install folder and could not delete itself, so a
        // randomly named temp copy does the work.
        var clone = Path.Combine(Path.GetTempPath(), "EVRAVEX-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(current, clone, overwrite: false);
        // Passes this process's id so the worker can wait for it to exit and release the
        // executable.
        Process.Start(new ProcessStartInfo(clone)
        {
            UseShellExecute = false,
            ArgumentList = { "/uninstall-worker", Environment.ProcessId.ToString(), InstallDirectory, silent.ToString() }
        });
    }

    public static void RunUninstallWorker(int parentProcessId, string target, bool silent)
    {
        var expected = InstallDirectory;
        var requested = Path.GetFullPath(target);
        // Any target other than the fixed install folder makes the worker return without removing
        // anything.
        if (!requested.Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Waits at most 15 s. If the parent has already exited, the lookup throws and the error is
        // ignored.
        try { Process.GetProcessById(parentProcessId).WaitForExit(15_000); } catch { }
        RemoveShortcuts();
        Registry.CurrentUser.DeleteSubKeyTree(UninstallRegistryPath, throwOnMissingSubKey: false);
        DeleteKnownDirectoryWithRetry(requested);

        var clone = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(clone))
        {
            // The worker is itself the temp clone and cannot delete its own running file, so
            // deletion is scheduled for the next reboot.
            MoveFileEx(clone, null, MoveFileDelayUntilReboot);
        }

        if (!silent)
        {
            MessageBox.Show("EVRAVEX foi removido. Seus dados locais protegidos permanecem em AppData e podem ser apagados pelo Perfil antes da desinstalação.",
                "EVRAVEX", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private static void CreateShortcuts(bool desktopShortcut)
    {
        var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "EVRAVEX");
        Directory.CreateDirectory(programs);
        CreateShortcut(Path.Combine(programs, "EVRAVEX.lnk"), AppExecutable);

        if (desktopShortcut)
        {
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EVRAVEX.lnk"), AppExecutable);
        }
        else
        {
            // An unticked box removes an existing desktop shortcut, so a reinstall matches the
            // current choice.
            var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EVRAVEX.lnk");
            if (File.Exists(desktop)) File.Delete(desktop);
        }
    }

    private static void CreateShortcut(string shortcutPath, string targetPath)
    {
        // Shortcuts are made through the WScript.Shell COM object. The calls bind at runtime
        // through dynamic.
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host indisponível.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = InstallDirectory;
        // ",0" selects the first icon resource in the executable.
        shortcut.IconLocation = targetPath + ",0";
        shortcut.Description = "Northwind Media Archive";
        shortcut.Save();
    }

    private static void RemoveShortcuts()
    {
        var links = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "EVRAVEX", "EVRAVEX.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EVRAVEX.lnk")
        };
        foreach (var link in links)
        {
            if (File.Exists(link)) File.Delete(link);
        }
        // The Start menu folder is deleted only when empty, so anything else placed there
        // survives.
        var folder = Path.GetDirectoryName(links[0]);
        if (folder != null && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
        {
            Directory.Delete(folder);
        }
    }

    private static void RegisterUninstall()
    {
        using var key = Registry.CurrentUser.CreateSubKey(UninstallRegistryPath);
        key.SetValue("DisplayName", "EVRAVEX");
        key.SetValue("DisplayVersion", "0.4.2");
        key.SetValue("Publisher", "Northwind Media Archive");
        key.SetValue("DisplayIcon", AppExecutable);
        // The path is quoted to cope with spaces. Windows runs this command, and /uninstall routes
        // to BeginUninstall.
        key.SetValue("UninstallString", $"\"{Path.Combine(InstallDirectory, "EVRAVEX.Uninstall.exe")}\" /uninstall");
        key.SetValue("InstallLocation", InstallDirectory);
        key.SetValue("URLInfoAbout", "https://evravex.example/");
        // Marks the entry as removable only, with no change or repair options.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    private static async Task<bool> EnsureWebView2Async()
    {
        // Skips the download when any detection check already finds the runtime.
        if (WebView2Installed()) return true;

        // Uses a fixed temp name, and File.Create overwrites any earlier download.
        var bootstrapper = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
        try
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) })
            await using (var destination = File.Create(bootstrapper))
            await using (var source = await http.GetStreamAsync("https://go.microsoft.com/fwlink/p/?LinkId=2124703"))
            {
                await source.CopyToAsync(destination);
            }
        }
        // A failed download (no network, a timeout, a dropped connection) does not fail the
        // install: it answers false and the runtime is left for later.
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException)
        {
            return false;
        }

        // The signature is checked before running. A mismatch throws and the file is never
        // started.
        VerifyMicrosoftSignature(bootstrapper);
        using var process = Process.Start(new ProcessStartInfo(bootstrapper)
        {
            UseShellExecute = true,
            Arguments = "/silent /install"
        }) ?? throw new InvalidOperationException("Não foi possível preparar o componente necessário.");
        await process.WaitForExitAsync();
        // A non-zero exit is accepted when the runtime is detected afterwards.
        if (process.ExitCode != 0 && !WebView2Installed())
        {
            throw new InvalidOperationException("Não foi possível concluir a preparação do aplicativo.");
        }
        File.Delete(bootstrapper);
        return true;
    }

    private static bool WebView2Installed()
    {
        // Checks four registry locations, covering both user and machine hives in both 64- and
        // 32-bit views. Any non-blank "pv" value under the client key counts as installed.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var client = baseKey.OpenSubKey($@"Software\Microsoft\EdgeUpdate\Clients\{WebViewClientId}");
            var version = client?.GetValue("pv") as string;
            if (!string.IsNullOrWhiteSpace(version))
            {
                return true;
            }
        }

        // Falls back to the file system when the registry has no entry. It searches each
        // Application folder recursively for msedgewebview2.exe.
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var runtimePaths = new[]
        {
            Path.Combine(programFilesX86, "Microsoft", "EdgeWebView", "Application"),
            Path.Combine(localAppData, "Microsoft", "EdgeWebView", "Application")
        };
        return runtimePaths.Any(path => Directory.Exists(path) &&
            Directory.EnumerateFiles(path, "msedgewebview2.exe", SearchOption.AllDirectories).Any());
    }

    private static void VerifyMicrosoftSignature(string path)
    {
        // CreateFromSignedFile reads the embedded signer certificate and throws when the file is
        // unsigned.
        var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        // All three tests must pass: the file must match its own signature, the subject must
        // contain the name, and the chain must build with online revocation checking.
        if (!SignatureMatchesFile(path) ||
            !certificate.Subject.Contains("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) ||
            !chain.Build(certificate))
        {
            throw new InvalidDataException("O componente baixado não possui uma assinatura válida.");
        }
    }

    private static bool SignatureMatchesFile(string path)
    {
        var fileInfo = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        var fileInfoPointer = Marshal.AllocHGlobal(fileInfo.Size);
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            // No UI (2), a file (1); revocation is left to the chain check.
            var data = new WinTrustData { Size = Marshal.SizeOf<WinTrustData>(), UiChoice = 2, UnionChoice = 1, FileInfo = fileInfoPointer };
            return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) == 0;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPointer);
            Marshal.FreeHGlobal(fileInfoPointer);
        }
    }

    private static void ValidateInstallTarget(string target)
    {
        var parent = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"));
        // Case-insensitive full-path equality: only exactly LocalAppData\Programs\EVRAVEX passes,
        // so even a subfolder is rejected.
        if (!Path.GetFullPath(target).Equals(Path.Combine(parent, "EVRAVEX"), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Diretório de instalação inválido.");
        }
    }

    private static void DeleteKnownDirectory(string path)
    {
        if (path.EndsWith(".installing", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(".previous", StringComparison.OrdinalIgnoreCase))
        {
            // Removes the suffix before validating. For example, ...\EVRAVEX.previous is cut at
            // its last '.' to ...\EVRAVEX, which must equal the install folder.
            ValidateInstallTarget(path[..path.LastIndexOf('.')]);
        }
        else
        {
            ValidateInstallTarget(path);
        }
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }

    private static void DeleteKnownDirectoryWithRetry(string path)
    {
        // Up to 20 attempts with 250 ms pauses, about 4.75 s in total. This covers files still
        // locked by the exiting app; the 20th failure propagates.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                DeleteKnownDirectory(path);
                return;
            }
            catch (IOException) when (attempt < 19)
            {
                System.Threading.Thread.Sleep(250);
            }
            catch (UnauthorizedAccessException) when (attempt < 19)
            {
                System.Threading.Thread.Sleep(250);
            }
        }
    }
}
