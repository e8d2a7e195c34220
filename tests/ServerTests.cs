// Running the server and what it reports, through the host example and the srcds stand-in.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ModuleShared;

namespace srcdsModule.Tests
{
    /// <summary>
    /// Every start here copies the srcds_linux files from the test build's folder through
    /// Instance.Install; Instance.cs turns off test parallelization for the assembly.
    /// </summary>
    public class ServerTests
    {
        /// <summary>
        /// A player in server log form: name Alice, user id 2, SteamID STEAM_1:0:11 and an empty
        /// team; the kick and ban tests expect that id 2 in their commands.
        /// </summary>
        private const string Alice = "\"Alice<2><STEAM_1:0:11><>\"";

        /// <summary>
        /// Reads srcds_args.txt from the server folder and joins its lines with spaces back into
        /// one command line for substring checks.
        /// </summary>
        private static string Arguments(Instance instance) => string.Join(' ', File.ReadAllLines(Path.Combine(instance.ServerFolder, "srcds_args.txt")));

        /// <summary>
        /// The caller owns the returned instance and must dispose it.
        /// </summary>
        private static Instance Started(Dictionary<string, object> srcds = null, Dictionary<string, object> sourceTV = null)
        {
            var instance = new Instance(srcds, sourceTV);
            instance.Load();
            instance.StartServer();
            return instance;
        }

        /// <summary>
        /// Waits for the join event, so the tests using this begin with Alice listed as a user.
        /// </summary>
        private static Instance StartedWithAlice()
        {
            Instance instance = Started();
            instance.SendLog($"{Alice} connected, address \"127.0.0.1:27005\"");
            Assert.True(instance.WaitFor("event UserJoins: Alice"));
            return instance;
        }

        [Fact]
        public void Start_RunsTheServerInItsFolderAndBecomesReady()
        {
            using Instance instance = Started();

            // Expected order: game folder, console switches, the loopback binding and the port
            // Instance picked, then the RCON password, whose value is not checked.
            Assert.StartsWith($"-game tf -console -usercon -ip 127.0.0.1 -port {instance.Port} +rcon_password ", Arguments(instance));
            // Lines prefixed "console Console:" are the server's own output relayed into the
            // transcript.
            Assert.True(instance.WaitFor("console Console: VAC secure mode is activated."));
            Assert.Equal(ApplicationState.Ready, instance.Host.App.State);
        }

        [Theory]
        [InlineData("Map", "", "failed: No startup map has been specified.")]
        [InlineData("ServerIPBinding", "0.0.0.0", "failed: The srcds server must be bound to a specific IP address")]
        public void Start_RefusesWithItsReason(string setting, string value, string reason)
        {
            using var instance = new Instance(new() { [setting] = value });
            instance.Load();
            // Installs without StartServer, because StartServer asserts that Start answers OK.
            Instance.Install(instance.ServerFolder);

            Assert.Contains(instance.Run("Start"), line => line.StartsWith(reason));
            Assert.Equal(ApplicationState.Failed, instance.Host.App.State);
            // With no srcds_args.txt written, the server was never launched.
            Assert.False(File.Exists(Path.Combine(instance.ServerFolder, "srcds_args.txt")));
        }

        [Fact]
        public void Start_FailsWhenTheServerCannotBeLaunched()
        {
            using var instance = new Instance();
            instance.Load();
            Instance.Install(instance.ServerFolder);
            // Only owner read and write are left, so launching fails for lack of execute
            // permission; File.SetUnixFileMode throws on Windows, so this test needs a Unix
            // system.
            File.SetUnixFileMode(Path.Combine(instance.ServerFolder, "srcds_linux"), UnixFileMode.UserRead | UnixFileMode.UserWrite);

            Assert.Contains("Permission denied", instance.Run("Start").Last());
            Assert.Equal(ApplicationState.Failed, instance.Host.App.State);
        }

        [Fact]
        public void Start_RunsTheExecutableOfTheServerTypeSwitchedTo()
        {
            using var instance = new Instance();
            instance.Load();
            // The Half-Life entry in AppData has app ID 90 and ExecutableLinux hlds_linux, so its
            // folder gets a copy of srcds_linux under that name.
            instance.Run("set ServerType Half-Life Dedicated Server");
            Instance.Install(instance.ServerFolder);
            File.Copy(Path.Combine(instance.ServerFolder, "srcds_linux"), Path.Combine(instance.ServerFolder, "hlds_linux"));
            instance.StartServer();
            // ApplicationProcess is cast to Process to read which file was launched.
            Assert.Equal("hlds_linux", Path.GetFileName(((Process)instance.Host.App.ApplicationProcess).StartInfo.FileName));

            instance.Run("Kill");
            // Waits for Stopped so the next Start begins from a stopped server.
            Assert.True(Instance.Until(() => instance.Host.App.State == ApplicationState.Stopped));
            instance.Run("set ServerType Team Fortress 2 Dedicated Server");
            instance.StartServer();
            // The Team Fortress 2 entry has no ExecutableLinux, so srcds_linux is expected.
            Assert.Equal("srcds_linux", Path.GetFileName(((Process)instance.Host.App.ApplicationProcess).StartInfo.FileName));
        }

        [Fact]
        public void Start_CommandLineTakesTheSwitchesFromTheSettings()
        {
            // ServerType 740 selects the CS:GO app, whose game mode, tick rate and token switches
            // are checked below; CustomOpts maps a switch to its value.
            using var instance = new Instance(new()
            {
                ["ServerType"] = "740", ["TickRate"] = 128, ["VAC"] = false, ["ServerPurity"] = 2, ["Players"] = 12, ["GSLT"] = "token",
                ["CustomOpts"] = new Dictionary<string, string> { ["+sv_cheats"] = "1" }
            }, new() { ["EnableSourceTV"] = true, ["SourceTVPort"] = 27120 });
            instance.Load();
            instance.Run("set CSGOGamemode ArmsRace");
            instance.StartServer();

            string arguments = Arguments(instance);
            // -insecure comes from VAC false, +map cp_well from the Instance default, 12 players
            // gives both +maxplayers and -maxplayers_override, and ArmsRace gives game type 1,
            // game mode 0 and mg_armsrace.
            foreach (string expected in new[] { "-game csgo", "+map cp_well", "+maxplayers 12", "+sv_pure 2", "+sv_cheats 1", "-tickrate 128", "-insecure",
                "+game_type 1", "+game_mode 0", "+mapgroup mg_armsrace", "-maxplayers_override 12", "+sv_setsteamaccount token", "+tv_enable 1", "+tv_port 27120" })
                Assert.Contains(expected, arguments);
            // Logging switches end the command line, with a log address on loopback last.
            Assert.Matches(@" \+log on .* \+logaddress_add 127\.0\.0\.1:\d+$", arguments);
        }

        [Fact]
        public void Start_InTournamentModeSetsARandomPasswordAndWritesTheConnectCsv()
        {
            // The CSV folder lies outside the instance folder, so Instance's disposal does not
            // remove it.
            string output = Directory.CreateTempSubdirectory().FullName;
            using Instance instance = Started(sourceTV: new() { ["TournamentMode"] = true, ["TournamentModeOutput"] = output });

            string password = instance.Host.Module.Settings.SRCDS.ServerPassword;
            string name = new DirectoryInfo(Environment.CurrentDirectory).Name;
            // The password is made at start: five characters, each an uppercase letter or a digit.
            Assert.Matches("^[A-Z0-9]{5}$", password);
            Assert.Contains($"push tournamentpassword: {password}", instance.Output.ToString());
            Assert.Contains($"+sv_password {password}", Arguments(instance));
            // The CSV file and its first field take the name of the current directory; the line
            // holds name, address, port and a connect command with the password, and ends in CRLF.
            Assert.Equal($"\"{name}\",\"127.0.0.1\",\"{instance.Port}\",\"password {password};connect 127.0.0.1:{instance.Port}\"\r\n",
                File.ReadAllText(Path.Combine(output, name + ".csv")));
        }

        [Fact]
        public void Console_ShowsTheServerLogAndSendsCommandsOverRconOnlyWhileRunning()
        {
            using var instance = new Instance();
            instance.Load();
            // Before the server runs, WriteLine prints nothing.
            Assert.Empty(instance.Run("WriteLine status"));
            instance.StartServer();
            int mark = instance.Mark;

            instance.Run("WriteLine status");
            instance.Run("Say hello there");

            Assert.True(instance.WaitFor("console Console: hostname: Source Dedicated Server", mark));
            // "rcon from" the loopback address shows the command reached the server over RCON.
            Assert.True(instance.WaitFor("console Console: rcon from \"127.0.0.1:", mark));
            Assert.True(instance.WaitFor("console Console: \"Console<0><Console><Console>\" say \"hello there\"", mark));
            // A console Say must not be reported as a player chat.
            Assert.DoesNotContain("event PlayerChats", instance.Output.ToString());
        }

        [Fact]
        public void Players_JoinChatKillAndLeaveFromTheServerLog()
        {
            using Instance instance = Started();
            // Waits below search only after this mark, so output from the start cannot satisfy
            // them.
            int mark = instance.Mark;

            instance.SendLog($"{Alice} connected, address \"127.0.0.1:27005\"");
            Assert.True(instance.WaitFor("event UserJoins: Alice", mark));
            // A user line holds name, SteamID, user id and the address from the connect line.
            Assert.Equal(["user Alice STEAM_1:0:11 2 127.0.0.1:27005"], instance.Run("users"));
            instance.SendLog("\"Alice<2><STEAM_1:0:11><Red>\" say_team \"push the cart\"");
            Assert.True(instance.WaitFor("event PlayerChats: Alice: push the cart", mark));
            instance.SendLog("\"Alice<2><STEAM_1:0:11><Red>\" killed \"Bob<3><STEAM_1:0:12><Blue>\" with \"scattergun\" (attacker_position \"1 2 3\")");
            // The kill line becomes Activity text with the victim's user id after a slash; the
            // attacker position is dropped.
            Assert.True(instance.WaitFor("console Activity: Alice (Red) killed Bob/3 (Blue) with scattergun", mark));
            instance.SendLog("\"Alice<2><STEAM_1:0:11><Red>\" disconnected (reason \"Disconnect by user.\")");
            Assert.True(instance.WaitFor("event UserLeaves: Alice", mark));

            string output = instance.Output.ToString()[mark..];
            Assert.Contains("console Alice: push the cart", output);
            Assert.Contains("chat log: Alice: push the cart", output);
            Assert.DoesNotContain("say_team", output);
            // After the disconnect line no users remain.
            Assert.Empty(instance.Run("users"));
        }

        [Fact]
        public void KickAndBan_SendTheSessionIdAndAnUnknownIdDoesNothing()
        {
            using Instance instance = StartedWithAlice();
            int mark = instance.Mark;

            // No user has STEAM_1:0:99; the count at the end shows no command was sent for it.
            instance.Run("KickUserByID STEAM_1:0:99");
            instance.Run("KickUserByID STEAM_1:0:11");
            instance.Run("BanUserByID STEAM_1:0:11");

            // Kick and ban send the session user id 2, not the SteamID; in banid, 0 minutes means
            // a permanent ban in Source.
            Assert.True(instance.WaitFor("command \"kickid 2\"", mark));
            Assert.True(instance.WaitFor("command \"banid 0 2\"", mark));
            // Splitting on the marker gives one more part than there are sends, so this asserts
            // exactly two.
            Assert.Equal(2, instance.Output.ToString()[mark..].Split("info: Sending: ").Length - 1);
        }

        [Fact]
        public void RecordDemo_RecordsUntilItsTaskIsCancelledAndOneAtATime()
        {
            using Instance instance = Started(sourceTV: new() { ["EnableSourceTV"] = true });
            int mark = instance.Mark;

            // The second request is refused while the first still records; the last assert shows
            // it never reached the server.
            Assert.Contains("OK", instance.Run("RecordDemo first"));
            Assert.Contains("failed: A demo is already recording. Please cancel it before starting another.", instance.Run("RecordDemo second"));
            Assert.True(instance.WaitFor("command \"tv_record \"first\"\"", mark));
            // Cancelling the task stops the recording with tv_stoprecord and ends the task as
            // Completed.
            instance.Run("cancel");

            Assert.True(instance.WaitFor("command \"tv_stoprecord\"", mark));
            Assert.Contains("task Recording Demo \"first\": Completed", instance.Output.ToString());
            Assert.True(File.Exists(Path.Combine(instance.ServerFolder, "first.dem")));
            Assert.DoesNotContain("tv_record \"second\"", instance.Output.ToString());
        }

        [Fact]
        public void RecordDemo_IsRefusedWhenSourceTvIsOff()
        {
            using var instance = new Instance();
            instance.Load();

            // SourceTV is off in the default config, so the refusal is the only line printed.
            Assert.Equal(["failed: Demo recording is not enabled in this servers configuration."], instance.Run("RecordDemo first"));
        }

        [Theory]
        [InlineData("Stop", "command \"exit\"")]
        [InlineData("Kill", "state Stopping")]
        public void StopAndKill_EndTheServerWithoutStartingItAgain(string command, string sign)
        {
            using Instance instance = Started();
            int mark = instance.Mark;

            instance.Run(command);

            Assert.True(instance.WaitFor(sign, mark));
            Assert.True(instance.WaitFor("state Stopped", mark));
            // Gives any automatic restart time to show a PreStart state before checking that none
            // came.
            Thread.Sleep(1500);
            Assert.DoesNotContain("state PreStart", instance.Output.ToString()[mark..]);
            Assert.True(instance.Host.App.ApplicationProcess.HasExited);
        }

        [Fact]
        public void Restart_StartsTheServerAgain()
        {
            using Instance instance = Started();
            int mark = instance.Mark;

            instance.Run("Restart");

            // Restart stops with exit first; Stopped then Ready after the mark show it started
            // again.
            Assert.True(instance.WaitFor("info: Sending: exit", mark));
            Assert.True(instance.WaitFor("state Stopped", mark));
            Assert.True(instance.WaitFor("state Ready", mark));
        }

        [Fact]
        public void ACrash_ClearsTheUsersAndStartsTheServerAgain()
        {
            using Instance instance = StartedWithAlice();
            int mark = instance.Mark;

            // Kills the process by its id through a new Process object, so the module sees an exit
            // it did not ask for.
            Process.GetProcessById(instance.Host.App.ApplicationProcess.Id).Kill();

            Assert.True(instance.WaitFor("state Stopped", mark));
            Assert.True(instance.WaitFor("state Ready", mark));
            // The crash clears the user that joined before it.
            Assert.Empty(instance.Run("users"));
        }

        [Fact]
        public void FailedStarts_GiveUpAsFailedAfterMoreThanFiveInARow()
        {
            using var instance = new Instance();
            instance.Load();
            Instance.Install(instance.ServerFolder);
            // Holding the server's port on loopback makes every start attempt fail.
            var occupied = new TcpListener(IPAddress.Loopback, instance.Port);
            occupied.Start();
            try
            {
                instance.Run("Start");

                Assert.True(instance.WaitFor("warning: Server failed to start 5 times, not restarting."));
                Assert.True(instance.WaitFor("state Failed"));
                // Six PreStart states: the first start plus the five retries the warning counts.
                Assert.Equal(6, instance.Output.ToString().Split("state PreStart").Length - 1);
            }
            finally
            {
                // Frees the port even when an assert fails.
                occupied.Stop();
            }
        }

        [Fact]
        public void CopyDemos_CopiesTheDemosWhenTheServerExits()
        {
            string copies = Directory.CreateTempSubdirectory().FullName;
            using Instance instance = Started(sourceTV: new() { ["EnableSourceTV"] = true, ["AutoCopyDemos"] = true, ["DemoCopyLocation"] = copies });
            instance.Run("RecordDemo match1");
            // Waits for the demo file, so the stop has something to copy.
            Assert.True(Instance.Until(() => File.Exists(Path.Combine(instance.ServerFolder, "match1.dem"))));

            instance.Run("Stop");

            Assert.True(instance.WaitFor("task Copying demo files...: Completed"));
            // Exactly one copy, named with a year-month-day_hour-minute-second prefix before the
            // demo's name.
            Assert.Matches(@"^\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d-match1\.dem$", Path.GetFileName(Assert.Single(Directory.GetFiles(copies))));
        }

        [Fact]
        public void CopyDemos_WarnsWhenTheDestinationIsMissing()
        {
            using Instance instance = Started(sourceTV: new() { ["AutoCopyDemos"] = true, ["DemoCopyLocation"] = "/nonexistent/demos" });
            // Gives the copy step a demo to find, so the missing destination is what stops it.
            File.WriteAllText(Path.Combine(instance.ServerFolder, "old.dem"), "");

            instance.Run("Stop");

            Assert.True(instance.WaitFor("warning: Demo copy location specified in configuration does not exist. Skipping demo copy."));
        }

        [Fact]
        public void MapLoadFailure_FailsAndKillsTheServer()
        {
            using Instance instance = Started();
            int mark = instance.Mark;

            // Sent without a timestamp, as this line is expected to arrive.
            instance.SendLog("map load failed: cp_nowhere not found or invalid", stamped: false);

            Assert.True(instance.WaitFor("state Failed", mark));
            // The start task fails with its reason, and the process is killed as well.
            Assert.True(instance.WaitFor("task Starting SRCDS Server: Failed The selected map is not valid.", mark));
            Assert.True(Instance.Until(() => instance.Host.App.ApplicationProcess.HasExited));
        }

        [Fact]
        public void RestartNotice_RaisesUpdateAvailable()
        {
            using Instance instance = Started();

            // Also sent without a timestamp; the notice alone raises UpdateAvailable.
            instance.SendLog("Your server needs to be restarted in order to receive the latest update.", stamped: false);

            Assert.True(instance.WaitFor("event UpdateAvailable"));
        }
    }
}
