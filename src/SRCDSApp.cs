using ModuleShared;
using RCONPlugin;
using steamcmdplugin;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace srcdsModule
{
    public sealed class SRCDSApp : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList, IDisposable
    {
        /// <summary>
        /// Executable of the current app for each OS
        /// </summary>
        private static readonly Dictionary<SupportedOS, string> SRCDSAppPath = new()
        {
            { SupportedOS.Windows, "srcds.exe" },
            { SupportedOS.Linux, "srcds_linux" }
        };
        private static readonly ReadOnlyDictionary<SupportedOS, string> DefaultSRCDSAppPaths = new(new Dictionary<SupportedOS, string>(SRCDSAppPath));
        /// <summary>
        /// ModuleMain module reference
        /// </summary>
        private readonly ModuleMain module;
        /// <summary>
        /// Current random rcon password
        /// </summary>
        private string RandomRCONPassword = "";
        /// <summary>
        /// Tracks whether a demo is currently recording on this SRCDS server
        /// </summary>
        private bool DemoIsRecording;
        /// <summary>
        /// UDP Logger for logaddress_add
        /// </summary>
        private UDPlogger srcdsUDPlog;
        /// <summary>
        /// Number of times the server has failed to start
        /// </summary>
        private int StartupFailureCount;
        /// <summary>
        /// Maximum number of times the server should try to restart automatically in a row
        /// </summary>
        private readonly int StartupMaxFailures = 5;
        /// <summary>
        /// Reference to the running Source RCON instance
        /// </summary>
        private readonly SourceRconClient rcon;
        /// <summary>
        /// Semaphore used when setting up RCON to stop multiple threads from attempting starting it up
        /// </summary>
        private readonly SemaphoreSlim rconSemaphore = new(1, 1);
        public List<SimpleUser> Users { get; private set; }
        public Steamcmdhelper.AppInfo CurrentApp { get; set; }
        public SRCDSApp(ModuleMain module) : base(null)
        {
            this.module = module;
            Users = [];
            rcon = new SourceRconClient();
            rcon.ExecCommand += Rcon_ExecCommand;
            rcon.Response += Rcon_ExecCommand;
            StateChanged += SRCDSApp_StateChanged;
        }

        private void SRCDSApp_StateChanged(object sender, ApplicationStateChangeEventArgs e)
        {
            if (e.NextState == ApplicationState.Ready && StartupFailureCount != 0)
            {
                module.Log.Debug($"Server started OK, failure count was {StartupFailureCount}/{StartupMaxFailures} - now reset to 0.");
                StartupFailureCount = 0;
            }
        }

        #region Handlers
        [MessageHandler(RegexString = @"^\s*VAC secure mode is activated\.$", Compiled = true)] //RED
        [MessageHandler(RegexString = @"^\d+/\d+/\d+ - \d+:\d+:\d+: VAC secure mode is activated\.$", Compiled = true)] // PINK
        [MessageHandler(RegexString = @"^\d+/\d+/\d+ - \d+:\d+:\d+: server cvars end$", Compiled = true)] // PINK (Source Face)
        internal bool StartupComplete(Match match)
        {
            Task.Run(SetupRCON);
            return false;
        }

        [MessageHandler(RegexString = @"^Your server needs to be restarted in order to receive the latest update\.$", Compiled = true)]
        internal bool RestartPending(Match match)
        {
            UpdateAvailable?.Invoke(this, EventArgs.Empty);
            return false;
        }

        internal ActionResult RecordDemo(string DemoName)
        {
            if (!module.Settings.SourceTV.EnableSourceTV)
                return ActionResult.FailureReason("Demo recording is not enabled in this servers configuration.");

            if (DemoIsRecording)
                return ActionResult.FailureReason("A demo is already recording. Please cancel it before starting another.");

            DemoIsRecording = true;
            WriteLine($"tv_record \"{DemoName}\"");

            RunningTask recordingTask = module.Taskmgr.CreateTask($"Recording Demo \"{DemoName}\"", "Cancel notification to stop recording...", true, true, false);
            EventHandler<TaskStateChangedEventArgs> onRecordingStateChanged = null;
            onRecordingStateChanged = (sender, e) =>
            {
                if (e.NewState == TaskState.Aborted)
                {
                    DemoIsRecording = false;
                    recordingTask.End(TaskState.Completed, "");
                    recordingTask.StateChanged -= onRecordingStateChanged;
                    WriteLine("tv_stoprecord");
                }
            };
            recordingTask.StateChanged += onRecordingStateChanged;
            return ActionResult.Success;
        }

        /// <summary>
        /// Copy AMP Demo Files
        /// </summary>
        /// <returns></returns>
        private async Task CopyDemoFiles()
        {
            await Task.Delay(1000); // Give the server a chance to actually close and save the demo files.

            if (!module.Settings.SourceTV.AutoCopyDemos)
                return;

            DirectoryInfo serverDir = new(WorkingDir);

            if (!serverDir.Exists)
                return;

            FileInfo[] demoFiles = serverDir.GetFiles("*.dem");

            if (demoFiles.Length == 0)
                return;

            //Check if destination directory exists
            if (!Directory.Exists(module.Settings.SourceTV.DemoCopyLocation))
            {
                module.Log.Warning("Demo copy location specified in configuration does not exist. Skipping demo copy.");
                return;
            }

            RunningTask t = module.Taskmgr.CreateTask("Copying demo files...", "", false, false, false);
            t.ProgressPercent = 0;
            int copiedFiles = 0;

            foreach (FileInfo demoFile in demoFiles)
            {
                var newFilename = $"{demoFile.CreationTime.AsFileTimestamp()}-{demoFile.Name}";
                var proposedFilename = Path.Combine(module.Settings.SourceTV.DemoCopyLocation, newFilename);

                try
                {
                    if (!File.Exists(proposedFilename))
                        await Task.Run(() => demoFile.CopyTo(proposedFilename));
                }
                catch (Exception ex)
                {
                    t.End(TaskState.Failed, ex.Message);
                    return;
                }

                //Update the progress
                copiedFiles++;
                t.ProgressPercent = (int)((float)copiedFiles / demoFiles.Length * 100);
            }

            t.End(TaskState.Completed, "");
        }

        #endregion

        #region Utilities

        public void WriteLine(string message)
        {
            if (State == ApplicationState.Stopped || State == ApplicationState.Sleeping)
                return;
            module.Log.Info($"Sending: {message}");
            if (!rcon.Connected)
                return;
            module.Log.Info($"Sending message still: {message}");
            rcon.PostMessage(new SourceRconPacket { Body = message, Type = SourceRconPacket.PacketType.SERVERDATA_EXECCOMMAND }).Wait();
            module.Log.Info($"Sent the message.");
        }

        #endregion

        #region Init and Setup

        /// <summary>
        /// Finish building after module and settings have been created.
        /// </summary>
        internal void PostInit()
        {
            module.Steamcmd.UpdateProgressChange += Steamcmd_UpdateProgressChange;
            if (int.TryParse(module.Settings.SRCDS.ServerType, out int checkAppID))
            {
                Steamcmdhelper.AppInfo ai = module.Steamcmd.AppData.FirstOrDefault(a => a.ID == checkAppID);
                if (ai is not null)
                    module.Settings.SRCDS.ServerType = ai.Server;
                else
                    throw new InvalidOperationException("Missing AppID");
            }
            CurrentApp = module.Steamcmd.GetAppInfo(module.Settings.SRCDS.ServerType);

            if (CurrentApp is null)
                CurrentApp = module.Steamcmd.GetAppInfo(232250);

            module.Steamcmd.CurrentApp = CurrentApp;

            SRCDSAppPath[SupportedOS.Windows] = string.IsNullOrEmpty(CurrentApp.ExecutableWin32) ? DefaultSRCDSAppPaths[SupportedOS.Windows] : CurrentApp.ExecutableWin32;
            SRCDSAppPath[SupportedOS.Linux] = string.IsNullOrEmpty(CurrentApp.ExecutableLinux) ? DefaultSRCDSAppPaths[SupportedOS.Linux] : CurrentApp.ExecutableLinux;
            module.Settings.SettingModified += Settings_SettingModified;
        }

        private void Settings_SettingModified(object sender, SettingModifiedEventArgs e)
        {
            if (e.SettingName == "ServerType")
            {
                CurrentApp = module.Steamcmd.GetAppInfo(e.NewValue.ToString());
                module.Steamcmd.CurrentApp = CurrentApp;
                SRCDSAppPath[SupportedOS.Windows] = string.IsNullOrEmpty(CurrentApp?.ExecutableWin32) ? DefaultSRCDSAppPaths[SupportedOS.Windows] : CurrentApp.ExecutableWin32;
                SRCDSAppPath[SupportedOS.Linux] = string.IsNullOrEmpty(CurrentApp?.ExecutableLinux) ? DefaultSRCDSAppPaths[SupportedOS.Linux] : CurrentApp.ExecutableLinux;
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// A player joins the server
        /// </summary>
        [ScheduleableEvent("A player joins the server")]
        public event EventHandler<UserEventArgs> UserJoins;
        /// <summary>
        /// A player leaves the server
        /// </summary>
        [ScheduleableEvent("A player leaves the server")]
        public event EventHandler<UserEventArgs> UserLeaves;
        /// <summary>
        /// AMP has detected a chat message was sent on the game server
        /// </summary>
        [ScheduleableEvent("A player sends a chat message")]
        public event EventHandler<UserChatEventArgs> PlayerChats;
        /// <summary>
        /// The game server reports an available update
        /// </summary>
        [ScheduleableEvent("The game server reports an available update")]
        public event EventHandler<EventArgs> UpdateAvailable;
        #endregion

        #region Handlers
        [MessageHandler(RegexString = @"^\d+/\d+/\d+ - \d+:\d+:\d+: ""(.+?)<(\d+?)><(.+?)><>"" connected, address ""(?:(.+?):(\d+))?""$", Compiled = true)]
        internal bool PlayerJoined(Match match)
        {
            if (!IPAddress.TryParse(string.IsNullOrWhiteSpace(match.Groups[4].Value) ? "127.0.0.1" : match.Groups[4].Value, out IPAddress ipAddress))
            {
                module.Log.Warning($"Unable to parse {match.Groups[4].Value} as an IP address.");
                ipAddress = IPAddress.Loopback;
            }
            _ = int.TryParse(match.Groups[5].Value ?? "0", out int port);

            var user = new SimpleUser()
            {
                Name = match.Groups[1].Value,
                Id = match.Groups[3].Value,
                SessionID = match.Groups[2].Value,
                JoinTime = DateTime.UtcNow,
                RemoteEndpoint = new(ipAddress, port)
            };
            Users.Add(user);
            UserJoins?.Invoke(this, new UserEventArgs(user));
            return false;
        }

        [MessageHandler(RegexString = @"^\d+/\d+/\d+ - \d+:\d+:\d+: ""(.+?)<(\d+?)><(.+?)><(.*?)>"" disconnected \(reason ""(.+?)""\)$", Compiled = true)]
        internal bool PlayerLeft(Match match)
        {
            string playerSessionId = match.Groups[2].Value;
            SimpleUser user = Users.Find(u => u.SessionID == playerSessionId);

            if (user is null)
                return false;

            UserLeaves?.Invoke(this, new UserEventArgs(user));
            Users.Remove(user);
            return false;
        }

        [MessageHandler(RegexString = @"^\d+/\d+/\d+ - \d+:\d+:\d+: ""(.+?)<(\d+?)><(.+?)><(.*?)>"" killed ""(.+?)<(\d+?)><(.+?)><(.*?)>"" with ""(.*?)"" .+$", Compiled = true)]
        internal bool PlayerKill(Match match)
        {
            string killerID = match.Groups[2].Value;
            SimpleUser user = Users.Find(u => u.SessionID == killerID);

            if (user is null)
                return false;

            var killer = match.Groups[1].Value;
            var killerTeam = match.Groups[4].Value;
            var killedUniqueId = match.Groups[6].Value;
            var killed = match.Groups[5].Value;
            var killedTeam = match.Groups[8].Value;
            var weapon = match.Groups[9].Value;

            ConsoleEntry e = new()
            {
                Contents = $"{killer} ({killerTeam}) killed {killed}/{killedUniqueId} ({killedTeam}) with {weapon}",
                Source = "Activity",
                Type = "Chat",
                Timestamp = DateTime.UtcNow
            };
            AddConsoleEntry(e);
            return false;
        }

        [MessageHandler(RegexString = @"^\d+/\d+/\d+ - \d+:\d+:\d+: ""(.+?)<(\d+?)><(.+?)><(.*?)>"" (say_team|say) ""(.*?)""$", Compiled = true)]
        internal bool PlayerChat(Match match)
        {
            string playerName = match.Groups[1].Value;
            string playerSteam = match.Groups[3].Value;
            string text = match.Groups[6].Value;
            string type = match.Groups[5].Value == "say_team" ? "Team Chat" : "Chat";
            SimpleUser user = Users.Find(u => u.Name == playerName);

            if (user is null || playerSteam == "Console")
                return false;

            ConsoleEntry e = new()
            {
                Contents = text,
                Source = playerName,
                SourceId = user.UID,
                Type = type,
                Timestamp = DateTime.UtcNow
            };
            AddConsoleEntry(e);
            module.Log.Chat(playerName, (RawString)text);
            PlayerChats?.Invoke(this, new(user, text));
            return true;
        }

        [MessageHandler(RegexString = @"^\d+/\d+/\d+ - \d+:\d+:\d+: (.+?)$", Compiled = true)]
        internal bool ConsoleOutput(Match match)
        {
            ConsoleEntry e = new()
            {
                Contents = match.Groups[1].Value,
                Source = "Console",
                Type = "Console",
                Timestamp = DateTime.UtcNow
            };
            AddConsoleEntry(e);
            module.Log.ConsoleOutput((RawString)match.Groups[0].Value);
            return true;
        }

        [MessageHandler(RegexString = @"^map load failed: (.+?) not found or invalid$", Compiled = true)]
        internal bool InvalidMap(Match match)
        {
            State = ApplicationState.Failed;
            Kill();
            module.Taskmgr.CreateTask("Starting SRCDS Server", "").End(TaskState.Failed, "The selected map is not valid. If it was downloaded from steam workshop you may need to move it to the correct directory.");
            return false;
        }

        private void Steamcmd_UpdateProgressChange(object sender, Steamcmdhelper.UpdateProgressChangedEventArgs e)
        {
            if (e.Finished)
            {
                State = ApplicationState.Stopped;
            }
            else if (e.Error)
            {
                State = ApplicationState.Failed;
            }
        }

        #endregion

        #region Private functions

        private string GetRCONPassword()
        {
            if (!string.IsNullOrWhiteSpace(module.Settings.SRCDS.CustomRCONPassword))
                return module.Settings.SRCDS.CustomRCONPassword;

            return Guid.NewGuid().ToString("N");
        }

        private string WorkingDir
        {
            get
            {
                return Path.Combine(module.Settings.SRCDS.SteamCMDPath, CurrentApp.ID.ToString());
            }
        }

        private string ServerExecutable
        {
            get
            {
                return Path.Combine(WorkingDir, SRCDSAppPath[module.Platform.OS]);
            }
        }

        private bool IsHLDS
        {
            get
            {
                return CurrentApp.ID == 90;
            }
        }

        private void SetupProcess()
        {
            SetupUDPLogger();

            ApplicationProcess = new AMPProcess();
            RandomRCONPassword = GetRCONPassword();
            string ServerBindIP = string.IsNullOrEmpty(module.Settings.SRCDS.ServerIPBinding) || module.Settings.SRCDS.ServerIPBinding == "0.0.0.0" ? "0.0.0.0" : module.Settings.SRCDS.ServerIPBinding;
            string logAddressString = $"{srcdsUDPlog.ListeningIP}{(IsHLDS ? ' ' : ':')}{srcdsUDPlog.ListeningPort}";
            Dictionary<string, object> parameters = new()
            {
                { "-game", string.IsNullOrWhiteSpace(CurrentApp.ModName) ? CurrentApp.GameName : CurrentApp.ModName },
                { "-console", null },
                { "-usercon", null },
                { IsHLDS ? "+ip" : "-ip", ServerBindIP },
                { "-port", module.Settings.SRCDS.ServerPortBinding },
                { "+rcon_password", RandomRCONPassword }
            };

            parameters.UpdateRange(module.Settings.SRCDS.GetTaggedValues(false).Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value.ToString())));
            parameters.UpdateRange(module.Settings.SRCDS.CustomOpts.ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value));
            parameters["+log"] = "on"; // This needs to be hardcoded to on for Update Actions - so the console responds to the update action.

            if (module.Settings.SRCDS.TickRate > 0)
                parameters["-tickrate"] = module.Settings.SRCDS.TickRate;

            if (!module.Settings.SRCDS.VAC)
                parameters["-insecure"] = null;

            if (!string.IsNullOrEmpty(module.Settings.SRCDS.workshop_auth_key))
                parameters["-authkey"] = module.Settings.SRCDS.workshop_auth_key;

            if (!string.IsNullOrEmpty(module.Settings.SRCDS.workshop_collection))
                parameters["+host_workshop_collection"] = module.Settings.SRCDS.workshop_collection;

            //Add some hardcoded startup parameters for specific games
            switch (CurrentApp.ID)
            {
                case 740:
                    parameters["+game_type"] = module.Settings.SRCDS.game_type;
                    parameters["+game_mode"] = module.Settings.SRCDS.game_mode;
                    parameters["+mapgroup"] = module.Settings.SRCDS.mapgroup;
                    parameters["-maxplayers_override"] = module.Settings.SRCDS.Players;
                    break;
                case 4020: // GMOD
                    parameters["+gamemode"] = module.Settings.SRCDS.gmod_gamemode;
                    break;
            }

            // GSLT
            if (!string.IsNullOrWhiteSpace(module.Settings.SRCDS.GSLT))
                parameters["+sv_setsteamaccount"] = module.Settings.SRCDS.GSLT;

            // SourceTV Settings
            if (module.Settings.SourceTV.EnableSourceTV)
            {
                parameters["+tv_enable"] = "1";
                parameters["+tv_port"] = module.Settings.SourceTV.SourceTVPort;
                parameters["+tv_maxclients"] = module.Settings.SourceTV.MaxTVClients;
                if (module.Settings.SourceTV.AutoRecord)
                    parameters["+tv_autorecord"] = "1";
            }

            string arguments = string.Join(" ", parameters.Select(sa => sa.Value == null
                                                ? sa.Key
                                                : sa.Value.ToString().Contains(' ')
                                                    ? $"{sa.Key} \"{sa.Value}\""
                                                    : $"{sa.Key} {sa.Value}"));

            // log must come at the end of arguments because it requires an IP because srcds wants to be special.
            arguments += $" +logaddress_add {logAddressString}";

            ((Process)ApplicationProcess).StartInfo = new ProcessStartInfo
            {
                RedirectStandardOutput = false,
                RedirectStandardInput = false,
                RedirectStandardError = false,
                ErrorDialog = false,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = WorkingDir,
                FileName = ServerExecutable,
                Arguments = arguments
            };

            if (OperatingSystem.IsLinux())
            {
                List<string> existingPaths = [];
                string existingLDLIBRARYPATH = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
                string workingDir = new DirectoryInfo(WorkingDir).FullName;
                string binDir = Path.Combine(workingDir, "bin");

                existingPaths.Add(workingDir);
                existingPaths.Add(binDir);
                if (!string.IsNullOrWhiteSpace(existingLDLIBRARYPATH))
                    existingPaths.Add(existingLDLIBRARYPATH);

                if (IsHLDS)
                    existingPaths.Add("../linux32");

                existingLDLIBRARYPATH = string.Join(Path.PathSeparator, existingPaths);
                ((Process)ApplicationProcess).StartInfo.AddEnvironmentVariable("LD_LIBRARY_PATH", existingLDLIBRARYPATH);
            }

            ((Process)ApplicationProcess).EnableRaisingEvents = true;
            ((Process)ApplicationProcess).Exited += ApplicationProcess_Exited;
            ApplicationProcess.OutputDataReceived += ApplicationProcess_OutputDataReceived;
        }

        private void ApplicationProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            ProcessMessage(e.Data);
        }

        private void SetupUDPLogger()
        {
            srcdsUDPlog?.Dispose();
            srcdsUDPlog = null;
            //Get listening ip
            bool goodIp = IPAddress.TryParse(module.Settings.SRCDS.ServerIPBinding, out IPAddress localAddr);
            localAddr = goodIp ? localAddr : IPAddress.Loopback;
            if (localAddr.Equals(IPAddress.Any))
                localAddr = IPAddress.Loopback;

            try
            {
                srcdsUDPlog = new UDPlogger(localAddr);
                srcdsUDPlog.MessageReceived += SrcdsUDPlogger_MessageReceived;
                Task.Run(srcdsUDPlog.Listen);
            }
            catch
            {
                State = ApplicationState.Failed;
                throw;
            }

            module.Log.Debug($"UDP logger listener started on {srcdsUDPlog.ListeningIP}:{srcdsUDPlog.ListeningPort}");
        }

        private void ApplicationProcess_Exited(object sender, EventArgs e)
        {
            if (sender is not Process)
                return;
            rcon?.Disconnect();
            ((Process)ApplicationProcess).Exited -= ApplicationProcess_Exited;
            bool shouldStart = State != ApplicationState.Stopping && State != ApplicationState.Restarting || State == ApplicationState.Restarting; // Restart process if appropriate
            bool startFailed = State == ApplicationState.PreStart || State == ApplicationState.Starting; // Increment failure counter if failure
            State = ApplicationState.Stopped;
            DemoIsRecording = false;
            Task.Run(CopyDemoFiles);

            Users.Clear(); //Clear users because the server probably kicked everyone

            if (startFailed)
            {
                StartupFailureCount++;
                module.Log.Warning($"Server failed to start {StartupFailureCount}/{StartupMaxFailures} times...");
                if (StartupFailureCount > StartupMaxFailures)
                {
                    shouldStart = false;
                    module.Log.Warning($"Server failed to start {StartupMaxFailures} times, not restarting.");
                    State = ApplicationState.Failed;
                }

            }
            if (shouldStart)
                Start();
        }

        public ActionResult StartGameServer()
        {
            DemoIsRecording = false;

            if (!File.Exists(ServerExecutable))
            {
                State = ApplicationState.Updating;

                module.Log.Info($"Server doesn't exist in {ServerExecutable}, updating...");

                try
                {
                    Update();
                }
                catch
                {
                    State = ApplicationState.Failed;
                    return ActionResult.FailureReason("The game server could not be updated");
                }
            }

            State = ApplicationState.PreStart;

            if (string.IsNullOrWhiteSpace(module.Settings.SRCDS.Map))
            {
                State = ApplicationState.Failed;
                return ActionResult.FailureReason("No startup map has been specified. Please select a map via Configuration -> Source Dedicated Server -> Map Name.");
            }

            if (module.Settings.SRCDS.ServerIPBinding == "0.0.0.0")
            {
                State = ApplicationState.Failed;
                return ActionResult.FailureReason("The srcds server must be bound to a specific IP address rather than 0.0.0.0 to function correctly in AMP. You can change this setting under Configuration -> Source Server Settings -> Server IP address.");
            }

            if (!File.Exists(ServerExecutable))
            {
                State = ApplicationState.Failed;
                string reason = "The file for the SRCDS game you are trying to launch does not exist. AMP is looking for " + ServerExecutable + " but cannot find it.";
                module.Log.Warning(reason);
                return ActionResult.FailureReason(reason);
            }

            if (module.Settings.SourceTV.TournamentMode)
                SetupTournamentMode();

            SetupProcess();
            try
            {
                StartTime = DateTime.UtcNow;
                ApplicationProcess.Start();
            }
            catch (Exception ex)
            {
                State = ApplicationState.Failed;
                return ActionResult.FailureReason(ex.Message);
            }

            State = IsHLDS ? ApplicationState.Ready : ApplicationState.Starting;
            return ActionResult.Success;
        }

        /// <summary>
        /// Generate tournament mode data and password for this server
        /// </summary>
        private void SetupTournamentMode()
        {
            string randomPassword = new(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 5)
              .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());

            module.Settings.SRCDS.ServerPassword = randomPassword;

            module.Messages.Push("tournamentpassword", randomPassword);

            // Tournament csv is name, ip, port, rcon
            var serverName = new DirectoryInfo(Environment.CurrentDirectory).Name;
            string resultCsv = $"\"{serverName}\",\"{module.Settings.SRCDS.ServerIPBinding}\",\"{module.Settings.SRCDS.ServerPortBinding}\",\"password {randomPassword};connect {module.Settings.SRCDS.ServerIPBinding}:{module.Settings.SRCDS.ServerPortBinding}\"\r\n";

            if (Directory.Exists(module.Settings.SourceTV.TournamentModeOutput)) // Don't bother if directory doesn't exist.
                File.WriteAllText(Path.Combine(module.Settings.SourceTV.TournamentModeOutput, serverName + ".csv"), resultCsv);
        }

        #endregion

        #region Misc

        /// <summary>
        /// Setup/initiate RCON onto a connected game server
        /// </summary>
        async Task<bool> SetupRCON()
        {
            await rconSemaphore.WaitAsync();
            if (State == ApplicationState.Ready && rcon.Connected)
            {
                module.Log.Info("RCON is already connected");
                // Release semaphore if possible
                if (rconSemaphore.CurrentCount == 0)
                    rconSemaphore.Release();
                return true;
            }
            if (State != ApplicationState.Starting && State != ApplicationState.Ready)
            {
                module.Log.Warning($"Tried to start RCON but server is not in the correct state (Server is in {State} state, expected 'Starting' or 'Ready')");
                // Release semaphore if possible
                if (rconSemaphore.CurrentCount == 0)
                    rconSemaphore.Release();
                return false;
            }
            module.Log.Info("Setting up RCON...");
            try
            {
                var ip = IPAddress.Loopback;
                if (!string.IsNullOrWhiteSpace(module.Settings.SRCDS.ServerIPBinding) && !IPAddress.Parse(module.Settings.SRCDS.ServerIPBinding).Equals(IPAddress.Any))
                    ip = IPAddress.Parse(module.Settings.SRCDS.ServerIPBinding);
                await rcon.Connect(ip, module.Settings.SRCDS.ServerPortBinding, RandomRCONPassword, CancellationToken.None);
                if (State != ApplicationState.Starting) // Race condition catch
                    return false;

                int connectionChecks = 0;
                int maxConnectionChecks = 1440; // can take up to two hours
                while (!rcon.StartupCheck && connectionChecks < maxConnectionChecks)
                {
                    await Task.Delay(5000);
                    connectionChecks++;
                }

                if (connectionChecks >= maxConnectionChecks)
                {
                    module.Log.Warning("RCON connection failed, console write unavailable.");
                    State = ApplicationState.Ready;
                    return false;
                }
                module.Log.Info("RCON connection successful.");
                State = ApplicationState.Ready;
                return true;
            }
            catch (Exception e)
            {
                module.Log.Warning($"RCON connection failed, console write unavailable. Error: {e.Message}");
                State = ApplicationState.Ready;
                return false;
            }
            finally
            {
                // Release semaphore if possible
                if (rconSemaphore.CurrentCount == 0)
                    rconSemaphore.Release();
            }
        }

        private void Rcon_ExecCommand(object sender, EventArgs<SourceRconPacket> e)
        { // HL1 shoves it's console output through RCON instead of STDOUT.
            ProcessMessage(e.Data.Body);
        }

        private void SrcdsUDPlogger_MessageReceived(object sender, string e)
        {
            ProcessMessage(e);
        }

        private void ProcessMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;
            ConsoleEntry ce = new()
            {
                Contents = message,
                Source = "Console",
                Type = "Console",
                Timestamp = DateTime.UtcNow
            };
            if (!ProcessOutput(message))
            {
                AddConsoleEntry(ce);
                module.Log.ConsoleOutput((RawString)message);
            }
        }
        #endregion

        #region Web-Exposed SRCDS hosting functions

        [ScheduleableTask]
        public ActionResult Start()
        {
            return StartGameServer();
        }

        [ScheduleableTask]
        public void Stop()
        {
            StopApplication();
        }

        /// <summary>
        /// Satisfies IApplicationWrapper Interface. Sleeping is not supported.
        /// </summary>
        /// <returns>Throws NotSupportedException</returns>
        public ActionResult Sleep()
        {
            throw new NotSupportedException();
        }

        [ScheduleableTask]
        public void Restart()
        {
            StopApplication(true);
        }

        [ScheduleableTask]
        public void Kill()
        {
            if (State == ApplicationState.Updating)
                module.Steamcmd.Abort(TaskState.Failed);
            else if (State != ApplicationState.Stopped)
            {
                State = ApplicationState.Stopping;
                ((Process)ApplicationProcess)?.Kill(true);
            }
        }

        public void StopApplication(bool andRestart = false)
        {
            if (State != ApplicationState.Stopped)
            {
                if (andRestart)
                    State = ApplicationState.Restarting;
                else
                    State = ApplicationState.Stopping;

                if (IsHLDS) // HL1 srcds does not have a DOWN command.
                    ApplicationProcess?.Kill();

                WriteLine("exit");
            }
        }

        [ScheduleableTask("Update the selected SRCDS Game")]
        public RunningTask Update()
        {
            State = ApplicationState.Updating;
            return module.Steamcmd.UpdateAndInstallApplication(CurrentApp.Server, module.Settings.SRCDS.BetaVersion);
        }

        [ScheduleableTask("Send some text to the chat")]
        public void Say(string text)
        {
            WriteLine("say " + text);
        }

        #endregion

        #region IApplicationWrapper Members

        public int MaxUsers => module.Settings.SRCDS.Players;

        public string ApplicationName
        {
            get { return "Source Dedicated Server"; }
        }

        public string ModuleName
        {
            get { return "SDSAdmin"; }
        }

        public string BaseDirectory
        {
            get { return module.Settings.SRCDS.SteamCMDPath; }
            set { module.Settings.SRCDS.SteamCMDPath = value; }
        }

        #endregion
        #region Map Cycle

        /// <summary>
        /// Get mapcycle.txt
        /// </summary>
        /// <returns>List of strings representing existing or proposed maps in a map cycle format</returns>
        public List<string> GetMapCycle()
        {
            Steamcmdhelper.AppInfo ai = module.Steamcmd.CurrentApp;
            string gameDir = Path.Combine(WorkingDir, ai.GameName, "cfg", "mapcycle.txt");

            if (File.Exists(gameDir))
                return [.. File.ReadAllLines(gameDir).Where(line => !string.IsNullOrWhiteSpace(line) && !line.StartsWith("//"))];

            return [];
        }

        /// <summary>
        /// Save mapcycle.txt
        /// </summary>
        /// <param name="MapCycle">List of strings expressing arguments to be saved to file</param>
        public void SaveMapCycle(List<string> MapCycle)
        {
            Steamcmdhelper.AppInfo ai = module.Steamcmd.GetAppInfo(module.Steamcmd.CurrentApp.ID);
            string gameDir = Path.Combine(WorkingDir, ai.GameName, "cfg", "mapcycle.txt");
            MapCycle.Insert(0, "//DO NOT EDIT WHILE AMP IS RUNNING");
            File.WriteAllLines(gameDir, MapCycle);
        }

        #endregion

        #region IDisposable implementation

        public void Dispose()
        {
            srcdsUDPlog?.Dispose();
            rcon?.Dispose();
            rconSemaphore?.Dispose();
        }

        #endregion
    }
}
