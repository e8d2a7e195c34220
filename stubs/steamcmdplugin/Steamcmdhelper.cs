// Replacement for the panel's SteamCMD helper plug-in (steamcmdplugin): knows the Source dedicated
// servers by app and installs them by running SteamCMD from its working directory.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using ModuleShared;

namespace steamcmdplugin
{
    public partial class Steamcmdhelper(IRunningTasksManager tasks)
    {
        private Process steamcmd;
        private TaskState? abortedAs;

        public class AppInfo
        {
            public int ID { get; init; }
            public string Server { get; init; }
            public string GameName { get; init; }
            public string ModName { get; init; }
            public int ClientAppID { get; init; }
            public string ExecutableWin32 { get; init; }
            public string ExecutableLinux { get; init; }
            public bool Srcds { get; init; }
        }

        public class UpdateProgressChangedEventArgs : EventArgs
        {
            public bool Finished { get; init; }
            public bool Error { get; init; }
        }

        /// <summary>
        /// The dedicated servers this helper knows; Srcds marks those that srcds runs.
        /// </summary>
        public List<AppInfo> AppData { get; } =
        [
            new() { ID = 90, Server = "Half-Life Dedicated Server", GameName = "valve", ModName = "cstrike", ClientAppID = 10, ExecutableWin32 = "hlds.exe", ExecutableLinux = "hlds_linux", Srcds = true },
            new() { ID = 740, Server = "Counter-Strike: Global Offensive Dedicated Server", GameName = "csgo", ClientAppID = 730, Srcds = true },
            new() { ID = 4020, Server = "Garry's Mod Dedicated Server", GameName = "garrysmod", ClientAppID = 4000, Srcds = true },
            new() { ID = 232250, Server = "Team Fortress 2 Dedicated Server", GameName = "tf", ClientAppID = 440, Srcds = true },
            new() { ID = 232330, Server = "Counter-Strike: Source Dedicated Server", GameName = "cstrike", ClientAppID = 240, Srcds = true },
            new() { ID = 222860, Server = "Left 4 Dead 2 Dedicated Server", GameName = "left4dead2", ClientAppID = 550, Srcds = true },
            new() { ID = 896660, Server = "Valheim Dedicated Server", ClientAppID = 892970, Srcds = false },
        ];

        /// <summary>
        /// Where SteamCMD is; each app is installed in a folder named by its ID below it.
        /// </summary>
        public string WorkingDirectory { get; set; }
        public AppInfo CurrentApp { get; set; }

        /// <summary>
        /// One line of SteamCMD's output each.
        /// </summary>
        public event EventHandler<EventArgs<string>> SteamCMDConsoleOutput;
        public event EventHandler<UpdateProgressChangedEventArgs> UpdateProgressChange;

        public AppInfo GetAppInfo(string server) => AppData.FirstOrDefault(a => a.Server == server);

        public AppInfo GetAppInfo(int id) => AppData.FirstOrDefault(a => a.ID == id);

        [GeneratedRegex(@"Update state \(0x\w+\) [^,]+, progress: (\d+(?:\.\d+)?)")]
        private static partial Regex ProgressLine();

        /// <summary>
        /// Runs SteamCMD to install or update that server, with a beta branch when one is named.
        /// </summary>
        /// <returns>The task that shows the progress and how the update ends</returns>
        public RunningTask UpdateAndInstallApplication(string server, string beta)
        {
            AppInfo app = GetAppInfo(server);
            RunningTask task = tasks.CreateTask($"Updating {app.Server}", "Running SteamCMD", false, false, false);
            string installDir = Path.GetFullPath(Path.Combine(WorkingDirectory, app.ID.ToString()));
            string betaSwitch = string.IsNullOrWhiteSpace(beta) ? "" : $" -beta {beta}";
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = Path.GetFullPath(Path.Combine(WorkingDirectory, OperatingSystem.IsWindows() ? "steamcmd.exe" : "steamcmd.sh")),
                    Arguments = $"+force_install_dir \"{installDir}\" +login anonymous +app_update {app.ID}{betaSwitch} validate +quit",
                    WorkingDirectory = WorkingDirectory,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                },
            };
            bool errorLine = false;
            DataReceivedEventHandler onLine = (s, e) =>
            {
                if (e.Data == null)
                    return;
                errorLine |= e.Data.StartsWith("Error!");
                Match progress = ProgressLine().Match(e.Data);
                if (progress.Success)
                    task.ProgressPercent = (int)double.Parse(progress.Groups[1].Value, CultureInfo.InvariantCulture);
                SteamCMDConsoleOutput?.Invoke(this, new EventArgs<string>(e.Data));
            };
            process.OutputDataReceived += onLine;
            process.ErrorDataReceived += onLine;

            abortedAs = null;
            try
            {
                process.Start();
            }
            catch (Win32Exception ex)
            {
                Finish(task, TaskState.Failed, $"SteamCMD could not be started: {ex.Message}");
                return task;
            }
            steamcmd = process;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Task.Run(async () =>
            {
                await process.WaitForExitAsync();
                steamcmd = null;
                if (abortedAs is TaskState state)
                    Finish(task, state, "SteamCMD was aborted");
                else if (errorLine || process.ExitCode != 0)
                    Finish(task, TaskState.Failed, $"SteamCMD failed with exit code {process.ExitCode}");
                else
                    Finish(task, TaskState.Completed, "");
            });
            return task;
        }

        private void Finish(RunningTask task, TaskState state, string reason)
        {
            task.End(state, reason);
            UpdateProgressChange?.Invoke(this, new UpdateProgressChangedEventArgs { Finished = state == TaskState.Completed, Error = state != TaskState.Completed });
        }

        /// <summary>
        /// Ends a running SteamCMD; its task ends in the state given.
        /// </summary>
        public void Abort(TaskState state)
        {
            abortedAs = state;
            steamcmd?.Kill(true);
        }
    }
}
