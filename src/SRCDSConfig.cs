/*
 * Holds the saved settings for a Source dedicated server in two section stores, one for server
 * setup and one for SourceTV. The attributes on each field give its label, its description and,
 * for many fields, a command-line switch such as +map or -port. Two static methods fill the
 * panel's dropdowns. GetMapList scans the installed game's maps, graphs and workshop folders for
 * map names, and GetServerList lists server types from the steamcmd app data. Both receive the
 * config itself as context and reach the module through its Module property, so that property must
 * be set before either list is built.
 */
using System;
using System.IO;
using ModuleShared;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using steamcmdplugin;

namespace srcdsModule
{
    public class SRCDSConfig : SettingStore
    {
        // grab the name of the file for the map.
        private static string GetMapName(string input) 
        { 
            // Strips only the last extension, so a compressed map such as de_dust2.bsp.bz2 first
            // becomes de_dust2.bsp, and the second strip below turns it into de_dust2. A plain
            // de_dust2.bsp becomes de_dust2 here and skips the second strip.
            string name = Path.GetFileNameWithoutExtension(input);
            // check if it ends with .bsp.bz2, we want to remove both extensions from BZIP2 format maps to ensure it works properly
            if (input.ToLower().EndsWith(".bz2"))
            {
                name = Path.GetFileNameWithoutExtension(name);
            }
            return name;
        }

        // dropdown for maplist.
        public static List<string> GetMapList(object context, IApplicationWrapper app)
        {
            // the module is stored in the config, so pull it up from the context.
            SRCDSConfig config = (SRCDSConfig)context;
            // The list stays empty when no game name is known or no map folder exists, so the
            // dropdown shows no choices instead of failing.
            List<string> maps = new List<string>();
            Steamcmdhelper.AppInfo appInfo = config.Module.CurrentApp;
            // check for valid entry.
            if (string.IsNullOrEmpty(appInfo?.GameName))
            {
                // a valid game wasnt found.
                return maps;
            }
            // When the app ID is 90, the game's folder is named by ModName. For every other app it
            // is named by GameName. The map folder then resolves to <SteamCMDPath>/<steamcmd app
            // id>/<folder>/maps.
            string gameFolder = appInfo.ID == 90 ? appInfo.ModName : appInfo.GameName;
            // find where steam is and the maps. Not maps that are valid, just the string we should be looking for.
            string appDir = Path.Combine(config.SRCDS.SteamCMDPath, config.Module.Steamcmd.CurrentApp.ID.ToString());
            string path = Path.Combine(appDir, gameFolder, "maps");
            // check for .bsp and .bz2 in the maps folder.
            if (Directory.Exists(path))
            {
                // do the check
                maps = new DirectoryInfo(path)
                    .GetFiles()
                    .Where(f => f.Extension.ToLower() == ".bsp" || f.Extension.ToLower() == ".bz2")
                    .Select(f => GetMapName(f.FullName))
                    .ToList();
            }
            // now check in graphs folder.
            path = Path.Combine(path, "graphs");
            // The graphs folder is looked for under the maps path even when the maps folder itself
            // was missing. Here a .ain file named after a map gives that map's name.
            if (Directory.Exists(path))
            {
                // do the check
                var graphMaps = new DirectoryInfo(path)
                    .GetFiles()
                    .Where(f => f.Extension.ToLower() == ".ain" || f.Extension.ToLower() == ".bz2")
                    .Select(f => GetMapName(f.FullName))
                    .Where(r => !maps.Contains(r)) // dedupe the list. (files will exist in both the graphs folder and the root maps folder).
                    .ToList();
                // Only names that were not already found in the maps folder are added, so a map
                // present in both folders is listed once.
                maps.AddRange(graphMaps);
            }
            // now check for the workshop folder for maps
            path = Path.Combine(appDir, "steamapps", "workshop", "content", appInfo.ClientAppID.ToString());
            // Workshop content sits under the client app ID with one subfolder per item. Only
            // files directly inside those subfolders are scanned, not files nested deeper.
            if (Directory.Exists(path))
            {
                // do the check
                List<FileInfo> files = new DirectoryInfo(path).GetDirectories().SelectMany(d => d.GetFiles()).ToList();
                var workshopMaps = files
                    .Where(f => f.Extension.ToLower() == ".bsp" || f.Extension.ToLower() == ".bz2")
                    .Select(f => GetMapName(f.FullName))
                    .ToList();
                maps.AddRange(workshopMaps);
            }

            return maps;
        }

        /// <summary>
        /// Returns the Server value of every steamcmd app entry flagged Srcds, sorted by that name.
        /// This is the list the ServerType dropdown picks from, and it needs Module to be set on
        /// the config.
        /// </summary>
        public static List<string> GetServerList(object context, IApplicationWrapper app)
        {
            return (
                from ad in (context as SRCDSConfig).Module.Steamcmd.AppData
                where ad.Srcds
                orderby ad.Server
                select ad.Server
            ).ToList();
        }

        public SRCDSConfig()
        {

        }

        /// <summary>
        /// Both sections are created with the config, so neither is null. GetMapList reads
        /// SteamCMDPath from SRCDS.
        /// </summary>
        public SRCDSSettings SRCDS = new();
        public SRCDSConfig.SourceTVSettings SourceTV = new();

        /// <summary>
        /// Assigned from outside. Both dropdown sources read through it without a null check, so it
        /// must be set before the panel asks for either list.
        /// </summary>
        public ModuleMain Module
        {
            get; set;
        }

        /// <summary>
        /// Settings for the SourceTV section of the Config
        /// </summary>
        [Description("Server Settings")]
        [SettingsGroupName("SourceTV:tv")]
        public class SourceTVSettings : SettingSectionStore
        {
            /// <summary>
            /// The default 27020 is both the provisioned UDP port and the value passed with
            /// +tv_port.
            /// </summary>
            [ProvisionSetting("SourceTV Port", "UDPPort", 27020)]
            [WebSetting("SourceTV Port", "Which port SourceTV should listen on", true, "+tv_port", "UDPPort", "", false, "", "UDP", "", null, 10)]
            public int SourceTVPort = 27020;

            [WebSetting("Enable SourceTV", "Required to record replays", false, "+tv_enable", "", "", false, "", "", "", null, 10)]
            public bool EnableSourceTV = false;

            [WebSetting("Auto-record Demos", "Files are given automatic timestamped names", false, "+tv_autorecord", "", "", false, "", "", "", null, 10)]
            public bool AutoRecord = false;

            [WebSetting("Maximum SourceTV Spectators", "Set to 0 to not allow remote SourceTV viewers and to only record locally", false, "+tv_maxclients", "", "", false, "", "spectators", "", null, 10)]
            public int MaxTVClients = 0;

            /// <summary>
            /// Unlike the SourceTV fields above, this one and the ones below it give no switch in
            /// their attribute.
            /// </summary>
            [WebSetting("Copy demos automatically", "When enabled, any recorded demos will be automatically copied to another location", false, "", "", "", false, "", "", "", null, 10)]
            public bool AutoCopyDemos = false;

            [WebSetting("Demo copy location", "Where copied demos should be stored when Copy Demos Automatically is enabled", false, "", "", "", false, "", "", "", null, 10)]
            public string DemoCopyLocation = "";

            [WebSetting("Tournament Mode", "Generates a random server password each start, and logs a connect command in CSV format to a file.", false, "", "", "", false, "", "", "", null, 10)]
            public bool TournamentMode = false;

            [WebSetting("Tournament Output Directory", "Directory to store tournament mode data in", false, "", "", "", false, "", "", "", null, 10)]
            public string TournamentModeOutput = "";
        }

        /// <summary>
        /// Settings for the Server Setup section of the Config
        /// </summary>
        [Description("Server Settings")]
        [SettingsGroupName("Server Setup:dns")]
        public class SRCDSSettings : SettingSectionStore
        {
            [WebSetting("Workshop Collection ID", "ID of the collection to use.", false, "", "", "", false, "", "", "", null, 10)]
            public string workshop_collection = "";

            [WebSetting("Auth Key", "Authentication key for use with Steam Workshop. [Click Here](https://steamcommunity.com/dev/apikey) to obtain a key.", false, "", "Password", "", false, "", "", "", null, 10)]
            [StoreEncrypted(false)]
            public string workshop_auth_key = "";

            /// <summary>
            /// The provisioned IP binding also supplies the game address shown to users: the
            /// address is put into the connect pattern at {0}. The IP and port settings name each
            /// other as related.
            /// </summary>
            [ProvisionSetting("IP Binding", "IPAddress", null, "Game Address", "steam://connect/{0}")]
            [WebSetting("Server IP Address", "Which IP address the SRCDS server should listen on.", true, "", "IPAddress", "", false, "", "", "", null, 10)]
            [StringSelectionSource(typeof(SelectionSources), "IPSelectionSource", false, false)]
            [RelatedSetting("ServerPortBinding")]
            public string ServerIPBinding = null;

            /// <summary>
            /// The default 27015 is passed with a single-dash -port switch, unlike the
            /// plus-prefixed console switches used by the other fields.
            /// </summary>
            [ProvisionSetting("Server Port", "UDPPort", 27015)]
            [WebSetting("Server Port", "Which port the SRCDS server should listen on.", true, "-port", "UDPPort", "", false, "", "UDP", "", null, 10)]
            [RelatedSetting("ServerIPBinding")]
            public int ServerPortBinding = 27015;

            [ProvisionSetting("Tick Rate", null, 0)]
            [WebSetting("Tick Rate", "How many ticks-per-second the server should run at. A value of '0' leaves it at the server default", false, "", "", "", false, "", "ticks/second", "", null, 10)]

            public int TickRate = 0;

            /// <summary>
            /// Relative base folder for installed apps. GetMapList combines it with the steamcmd
            /// app ID, so with the default the maps are looked for under ./srcds/&lt;id&gt;/.
            /// </summary>
            public string SteamCMDPath = "./srcds/";
            public string ExecPath = ".";

            /// <summary>
            /// Choices come from GetMapList, named by string. The inline action refreshes that list
            /// so that newly installed maps appear, and its target string names this field as
            /// section and field.
            /// </summary>
            [StringSelectionSource(typeof(SRCDSConfig), "GetMapList", false, false)]
            [WebSetting("Map name", "The map you want to start", false, "+map", "Combo", "", false, "", "", "", null, 10)]
            [InlineAction("Core", "RefreshSettingValueList", "Update Maplist", "srcdsModule.SRCDS.Map", false)]
            public string Map = "";

            [ProvisionSetting("Maximum Players", null, 8)]
            [WebSetting("Max players", "How many people do you want to allow on the server?", false, "+maxplayers", "", "", false, "", "players", "", null, 10)]
            public int Players = 8;

            [WebSetting("Server Name", "The name of the server as it appears in the server list", false, "+hostname", "", "", false, "", "", "", null, 10)]
            public string ServerName = "Source Dedicated Server - Powered by AMP";

            [WebSetting("Server Password", "Password that clients must supply to join the server (blank for no password)", false, "+sv_password", "", "", false, "", "", "", null, 10)]
            [StoreEncrypted(false)]
            public string ServerPassword = "";

            [WebSetting("FastDL URL", "URL for a FastDL location where clients can download mods/maps/other data when connecting to the server.", false, "+sv_downloadurl", "", "", false, "https://example.org/myserverdata/", "", "", null, 10)]
            public string FastDLURL = "";

            [WebSetting("Custom Options", "Additional startup options to be passed to the server.", false, "", "", "", false, "", "", "", null, 10)]
            public Dictionary<string, string> CustomOpts = new();

            /// <summary>
            /// Choices come from GetServerList. The inline action triggers the panel's application
            /// update, which downloads the chosen type.
            /// </summary>
            [ProvisionSetting("Game Name", "SteamSRCDSGame", "Team Fortress 2 Dedicated Server")]
            [WebSetting("Server type", "The type of game you want to start", false, "", "", "", false, "", "", "", null, 10)]
            [InlineAction("Core", "UpdateApplication", "Download / Update", "", false)]
            [StringSelectionSource(typeof(SRCDSConfig), "GetServerList", false, false)]
            public string ServerType = "Team Fortress 2 Dedicated Server";

            [WebSetting("Valve Anti Cheat (VAC)", "Protects the server against cheaters.", false, "", "", "", false, "", "", "", null, 10)]
            public bool VAC = true;

            [WebSetting("Game Server Account Token (GSLT)", "Required for some games to be connected to via the internet. [Click Here](https://steamcommunity.com/dev/managegameservers) to obtain a token.", false, "", "Password", "", false, "", "", "", null, 10)]
            [StoreEncrypted(false)]
            public string GSLT = "";

            [WebSetting("Garrys Mod Game Mode", "Which game mode the game should start up with", false, "", "", "", false, "", "", "", null, 10)]
            public string gmod_gamemode = "sandbox";
            // This shows for all games.
            [InsecureAttribute()]
            [WebSetting("Custom RCON Password", "If you need a known, static RCON password.", false, "", "UserPassword", "", false, "", "", "", null, 10)]
            public string CustomRCONPassword = "";

            [WebSetting("Beta Version", "Which beta version should be downloaded (blank for none)", false, "", "", "", false, "", "", "", null, 10)]
            public string BetaVersion = "";

            /// <summary>
            /// The default WhiteListed_Content carries the enum value 1, because Purity starts
            /// counting at -1.
            /// </summary>
            [WebSetting("Server Purity", "How the server should verify the content of clients (sv_pure setting)", false, "+sv_pure", "", "", false, "", "", "", null, 10)]
            public Purity ServerPurity = Purity.WhiteListed_Content;

            [WebSetting("CS:GO Gamemode Presets", "What gamemode do you want to run?.", false, "", "", "", false, "", "", "", null, 10)]
            public CSGOGamemodes CSGOGamemode = CSGOGamemodes.Deathmatch;

            [WebSetting("CS:GO Custom Game Type", "Requires use of 'Custom' gamemode preset.", false, "", "", "", false, "", "", "", null, 10)]
            public int game_type = 1;

            [WebSetting("CS:GO Custom Game Mode", "Requires use of 'Custom' gamemode preset.", false, "", "", "", false, "", "", "", null, 10)]
            public int game_mode = 2;

            [WebSetting("CS:GO Custom Map Group", "Requires use of 'Custom' gamemode preset.", false, "", "", "", false, "", "", "", null, 10)]
            public string mapgroup = "mg_allclassic";
        }

        /// <summary>
        /// Members count up from AllowAll = -1, so NoVerify is 0, WhiteListed_Content is 1 and
        /// Force_Default is 2. Reordering or inserting members changes these numbers.
        /// </summary>
        public enum Purity
        {
            [EnumDisplayName("Allow any content", "", "")]
            AllowAll = -1,
            [EnumDisplayName("Don't verify content", "", "")]
            NoVerify,
            [EnumDisplayName("Default and whitelisted content", "", "")]
            WhiteListed_Content,
            [EnumDisplayName("Default content only", "", "")]
            Force_Default,
        }

        /// <summary>
        /// Values run from 0 to 9 in declaration order. Custom is the preset that the game_type,
        /// game_mode and mapgroup settings depend on, as their descriptions say.
        /// </summary>
        public enum CSGOGamemodes
        {
            ClassicCompetitive,
            ClassicCasual,
            ArmsRace,
            DangerZone,
            Demolition,
            Deathmatch,
            Wingman,
            Guardian,
            CoopStrike,
            Custom
        }
    }
}
