// Loading the module, changing a setting and the server type dropdown, through the host example.
using Host;
using ModuleShared;

namespace srcdsModule.Tests
{
    /// <summary>
    /// Each test makes its own Instance, so every test gets a fresh temporary folder, config file
    /// and free port, and the using disposal deletes the folder again.
    /// </summary>
    public class LoadAndSettingsTests
    {
        /// <summary>
        /// Matches the AppData entry with ID 232330, which Set_ServerTypeSwitchesTheCurrentApp
        /// expects after switching to it.
        /// </summary>
        private const string CounterStrikeSource = "Counter-Strike: Source Dedicated Server";

        [Fact]
        public void Load_TakesTheConfigAndGivesTheHelperSteamCmdPath()
        {
            // Instance merges this entry over its defaults (loopback binding, free port, map
            // cp_well, SteamCMD path), so only ServerName differs from a default load.
            using var instance = new Instance(new() { ["ServerName"] = "Test server" });
            ModuleHost host = instance.Load();

            Assert.Equal("Test server", host.Module.Settings.SRCDS.ServerName);
            Assert.Equal(instance.SteamCmdPath, host.Module.Steamcmd.WorkingDirectory);
            // No ServerType is configured, so 232250, the Team Fortress 2 entry in the helper's
            // AppData, is the app expected by default.
            Assert.Equal(232250, host.Module.Steamcmd.CurrentApp.ID);
        }

        [Fact]
        public void Load_ABlankBindingGetsANonLoopbackAddressAndIsSaved()
        {
            using var instance = new Instance(new() { ["ServerIPBinding"] = null });
            string binding = instance.Load().Module.Settings.SRCDS.ServerIPBinding;

            // The expected binding is the first address other than loopback; if the machine has
            // only loopback, FirstOrDefault gives null and the test expects a null binding.
            Assert.Equal(SelectionSources.SpecificIPSelectionSource().Keys.FirstOrDefault(ip => ip != "127.0.0.1"), binding);
            // The test's config never holds TickRate, so finding that key in the file shows the
            // module wrote its whole settings back after filling the binding.
            Assert.Contains("\"TickRate\"", File.ReadAllText(instance.ConfigFile));
        }

        [Fact]
        public void Load_InAContainerNotInHostNetworkModeTheBindingIsForced()
        {
            Dictionary<string, string> addresses = SelectionSources.SpecificIPSelectionSource();
            // The expected forced binding is a 172.16. entry of the selection source when there is
            // one, else the first address other than loopback.
            string forced = addresses.Values.FirstOrDefault(v => v.StartsWith("172.16.")) ?? addresses.Keys.FirstOrDefault(ip => ip != "127.0.0.1");
            using var container = new Instance();
            using var hostNetwork = new Instance();

            Assert.Equal(forced, container.Load(new HostPlatform { Virtualization = VirtualizationType.Docker }).Module.Settings.SRCDS.ServerIPBinding);
            // Podman with host network mode on keeps the configured loopback binding.
            Assert.Equal("127.0.0.1", hostNetwork.Load(new HostPlatform { Virtualization = VirtualizationType.Podman, DockerNetworkIsHostMode = true })
                .Module.Settings.SRCDS.ServerIPBinding);
        }

        /// <summary>
        /// First row: the app number 740 is replaced by its server name. Second row: a name missing
        /// from AppData is kept as written, but the current app falls back to 232250.
        /// </summary>
        [Theory]
        [InlineData("740", "Counter-Strike: Global Offensive Dedicated Server", 740)]
        [InlineData("No such server", "No such server", 232250)]
        public void Load_ServerTypeByNumberBecomesItsNameAndAnUnknownNameFallsBack(string serverType, string name, int appId)
        {
            using var instance = new Instance(new() { ["ServerType"] = serverType });
            ModuleHost host = instance.Load();

            Assert.Equal(name, host.Module.Settings.SRCDS.ServerType);
            Assert.Equal(appId, host.Module.CurrentApp.ID);
        }

        [Fact]
        public void Load_AnUnknownAppNumberStopsTheLoad()
        {
            using var instance = new Instance(new() { ["ServerType"] = "12345" });

            // Unlike an unknown name, an app number with no AppData entry throws instead of
            // falling back.
            Assert.Equal("Missing AppID", Assert.Throws<InvalidOperationException>(() => instance.Load()).Message);
        }

        [Fact]
        public void Set_CsgoGamemodeFillsItsPresetAndEveryChangeIsSaved()
        {
            using var instance = new Instance();
            ModuleHost host = instance.Load();

            instance.Run("set CSGOGamemode ArmsRace");
            // Two separate set commands; the saved file must hold both, so the first change must
            // survive the second save.
            instance.Run("set Map de_dust2");

            var settings = host.Module.Settings.SRCDS;
            Assert.Equal((0, 1, "mg_armsrace"), (settings.game_mode, settings.game_type, settings.mapgroup));
            // Reads the file again with a new serializer, so this checks what was saved on disk
            // rather than the settings in memory.
            var saved = new JsonConfigSerializer(instance.Folder).Load<SRCDSConfig>().SRCDS;
            Assert.Equal((0, 1, "mg_armsrace", "de_dust2"), (saved.game_mode, saved.game_type, saved.mapgroup, saved.Map));
        }

        [Theory]
        [InlineData("Deathmatch", 2, 1, "mg_allclassic")]
        [InlineData("Custom", 7, 8, "mg_mine")]
        public void Set_CsgoPresetsAndCustomKeepsTheValuesGiven(string preset, int gameMode, int gameType, string mapGroup)
        {
            // The starting values match no preset, so the Custom row can show they were kept while
            // the Deathmatch row shows them overwritten.
            using var instance = new Instance(new() { ["game_mode"] = 7, ["game_type"] = 8, ["mapgroup"] = "mg_mine" });
            var settings = instance.Load().Module.Settings.SRCDS;

            instance.Run($"set CSGOGamemode {preset}");

            // settings was taken before the command, so the test expects the same settings object
            // to be changed in place.
            Assert.Equal((gameMode, gameType, mapGroup), (settings.game_mode, settings.game_type, settings.mapgroup));
        }

        [Fact]
        public void Set_ServerTypeSwitchesTheCurrentApp()
        {
            using var instance = new Instance();
            ModuleHost host = instance.Load();

            instance.Run($"set ServerType {CounterStrikeSource}");

            Assert.Equal(232330, host.Module.CurrentApp.ID);
            // Both the module's and the SteamCMD helper's current app are checked, since each
            // keeps its own CurrentApp.
            Assert.Equal(232330, host.Module.Steamcmd.CurrentApp.ID);
        }

        [Fact]
        public void ListServerType_GivesTheSrcdsServersSorted()
        {
            using var instance = new Instance();
            instance.Load();

            // Only AppData entries with Srcds set appear, so Valheim is left out; the rest are in
            // alphabetical order, which puts "Global Offensive" before "Source".
            Assert.Equal(
            [
                "Counter-Strike: Global Offensive Dedicated Server", CounterStrikeSource, "Garry's Mod Dedicated Server",
                "Half-Life Dedicated Server", "Left 4 Dead 2 Dedicated Server", "Team Fortress 2 Dedicated Server"
            ], instance.Run("list ServerType"));
        }
    }
}
