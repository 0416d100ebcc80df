/*
 * Records which desktop applications and Explorer folders are open so they can be reopened later,
 * then reopens them once. SaveWorkspaceSnapshot collects executable paths of windowed processes
 * and folder paths from shell windows. It writes both lists as JSON under the local application
 * data folder and registers the running executable with a --restore-workspace argument in the
 * current user's Run key, so it starts at the next sign-in. RestoreWorkspaceIfPending reads that
 * file, deletes it before starting anything, and launches each path that still exists. The
 * snapshot file is the only state the two methods share.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using Uptime.Core;

namespace Uptime.Infrastructure;

public sealed class WindowsWorkspaceRestoreService : IWorkspaceRestoreService
{
    private static readonly string workspaceSnapshotPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Ixleren Cloud",
        "workspace-restore.json");

    /// <summary>
    /// Matched case-insensitively against ProcessName, which carries no .exe extension; these
    /// shell, input and lock-screen hosts, and this program's own process name, are skipped even
    /// when they own a main window.
    /// </summary>
    private static readonly HashSet<string> excludedProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Ixleren Cloud",
        "ShellExperienceHost",
        "StartMenuExperienceHost",
        "SearchHost",
        "CrossDeviceResume",
        "ApplicationFrameHost",
        "TextInputHost",
        "SystemSettings",
        "LockApp",
        "LogonUI",
        "WindowsSecurityHealthSystray",
        "msedgewebview2"
    };

    public void SaveWorkspaceSnapshot()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Being a set, two instances of the same executable yield one stored path and one launch
        // on restore.
        var appPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // A zero handle means the process has no main top-level window, so background
                // processes are not captured.
                if (process.MainWindowHandle == IntPtr.Zero)
                {
                    continue;
                }

                if (excludedProcessNames.Contains(process.ProcessName))
                {
                    continue;
                }

                // Reading MainModule can throw for elevated or protected processes; the catch
                // below turns that into a skip.
                var fileName = process.MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName))
                {
                    continue;
                }

                // Anything under the Windows directory, for example C:\Windows\explorer.exe, is
                // left out; open folders are captured separately instead.
                if (fileName.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                appPaths.Add(fileName);
            }
            catch
            {
                // Skip protected/system processes.
            }
            finally
            {
                // Disposal runs for every process, including skipped ones, and a failure here
                // cannot stop the loop.
                try
                {
                    process.Dispose();
                }
                catch
                {
                }
            }
        }

        var folderPaths = GetOpenExplorerFolders();

        try
        {
            // Any failure writing the file or the registry value is swallowed, so saving never
            // throws to the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(workspaceSnapshotPath)!);
            var snapshot = new WorkspaceSnapshot(appPaths.ToList(), folderPaths);
            File.WriteAllText(workspaceSnapshotPath, JsonSerializer.Serialize(snapshot));

            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                using var runKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                // The path is quoted so spaces survive, and the same value name is overwritten on
                // each save rather than adding entries.
                runKey?.SetValue("IxlerenCloudRestoreWorkspace", $"\"{processPath}\" --restore-workspace");
            }
        }
        catch
        {
        }
    }

    public void RestoreWorkspaceIfPending()
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(workspaceSnapshotPath))
        {
            return;
        }

        WorkspaceSnapshot? snapshot = null;
        try
        {
            var json = File.ReadAllText(workspaceSnapshotPath);
            // The file is deleted before parsing, so a bad snapshot is attempted at most once.
            File.Delete(workspaceSnapshotPath);
            snapshot = JsonSerializer.Deserialize<WorkspaceSnapshot>(json);
        }
        catch
        {
            // If reading failed, the file may remain; removing it here stops a failing restore
            // from repeating on every call.
            try
            {
                if (File.Exists(workspaceSnapshotPath))
                {
                    File.Delete(workspaceSnapshotPath);
                }
            }
            catch
            {
            }

            return;
        }

        if (snapshot is null)
        {
            return;
        }

        foreach (var path in snapshot.AppPaths)
        {
            try
            {
                if (File.Exists(path))
                {
                    // With UseShellExecute, each app is started with no arguments, and one failing
                    // launch does not stop the rest.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
            }
            catch
            {
            }
        }

        foreach (var folderPath in snapshot.FolderPaths)
        {
            try
            {
                if (Directory.Exists(folderPath))
                {
                    // The folder is quoted so a path with spaces reaches explorer.exe as a single
                    // argument.
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folderPath}\"") { UseShellExecute = true });
                }
            }
            catch
            {
            }
        }
    }

    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    private sealed record WorkspaceSnapshot(List<string> AppPaths, List<string> FolderPaths);

    /// <summary>
    /// Uses late-bound COM shell automation to enumerate shell windows; only windows whose
    /// LocationURL is a file URI naming an existing directory are kept, and duplicates collapse
    /// case-insensitively.
    /// </summary>
    private static List<string> GetOpenExplorerFolders()
    {
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null)
            {
                return [];
            }

            dynamic? shell = Activator.CreateInstance(shellType);
            if (shell == null)
            {
                return [];
            }

            foreach (var window in shell.Windows())
            {
                try
                {
                    string? locationUrl = window.LocationURL as string;
                    if (string.IsNullOrWhiteSpace(locationUrl))
                    {
                        continue;
                    }

                    if (Uri.TryCreate(locationUrl, UriKind.Absolute, out var uri) && uri.IsFile)
                    {
                        var localPath = uri.LocalPath;
                        if (Directory.Exists(localPath))
                        {
                            folders.Add(localPath);
                        }
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
            // Shell automation not available in this context.
        }

        // Returns an empty list, never null, when shell automation is unavailable or fails.
        return folders.ToList();
    }
}
