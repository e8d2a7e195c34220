/*
 * Acts as the module entry point that builds a Source dedicated server app from saved settings.
 * Init loads the settings, subscribes to their change event, chooses the server IP binding and
 * creates the SRCDSApp and WebMethods. PostInit must run after Init because it uses Settings and
 * app: it resolves the SteamCMD helper, points it at the configured path, routes its console
 * output into the app and then starts the app's own post-init. Changing the CS:GO gamemode setting
 * rewrites three related settings, and every setting change is saved.
 */
using ModuleShared;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.Linq;
using static steamcmdplugin.Steamcmdhelper;

namespace srcdsModule
{
    [AMPDependency("steamcmdplugin", "RCONPlugin")]
    public sealed class ModuleMain : AppModule, IDisposable
    {
        /// <summary>
        /// Kept only so PostInit can request the SteamCMD helper later.
        /// </summary>
        private readonly IFeatureManager features;
        public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo platform,
            IRunningTasksManager taskManager,
            IFeatureManager features, IPluginMessagePusher messages)
        {
            Log = log;
            Taskmgr = taskManager;
            Config = config;
            Platform = platform;
            this.features = features;
            Messages = messages;
        }

        public ILogger Log { get; private set; }
        public IRunningTasksManager Taskmgr { get; private set; }
        public SRCDSConfig Settings { get; private set; }
        public IConfigSerializer Config { get; private set; }
        public IPlatformInfo Platform { get; private set; }
        public Steamcmdhelper Steamcmd { get; private set; }
        public IPluginMessagePusher Messages { get; private set; }
        public AppInfo CurrentApp
        {
            // Reads through to the app created in Init, so reading it before Init throws a
            // NullReferenceException.
            get { return this.app.CurrentApp; }
        }
        SRCDSApp app;
        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {


            Settings = Config.Load<SRCDSConfig>();
            Settings.Module = this;
            Settings.SettingModified += Settings_SettingModified;

            // Only Docker or Podman containers that are not in host network mode take the
            // container address from the IP choices.
            if (new[] { VirtualizationType.Docker, VirtualizationType.Podman }.Contains(Platform.Virtualization))
            {
                if (!Platform.DockerNetworkIsHostMode)
                {
                    // force docker container ip
                    Settings.SRCDS.ServerIPBinding = SelectionSources.SpecificIPSelectionSource()
                        .Values.Where(v => v.StartsWith("172.16."))
                        .FirstOrDefault();
                }
            }

            // A blank binding, including the null left when no 172.16. value was found above,
            // falls back to the first IP key that is not loopback.
            if (string.IsNullOrWhiteSpace(Settings.SRCDS.ServerIPBinding))
            {
                Settings.SRCDS.ServerIPBinding = SelectionSources.SpecificIPSelectionSource()
                    .Keys.Where(ip => ip != "127.0.0.1").FirstOrDefault();
                // The config is saved here only when this fallback filled in the binding.
                Config.Save(Settings);
            }

            // The app is built only after Settings is fully prepared, because its constructor
            // receives this module.
            app = new SRCDSApp(this);
            Application = app;
            APIMethods = new WebMethods(this.Taskmgr, this.Log, this.app);
        }

        private void Settings_SettingModified(object sender, SettingModifiedEventArgs e)
        {
            // nameof gives just the member name "CSGOGamemode", which is compared with the changed
            // setting's name. A null new value skips the mapping.
            if (e.SettingName == nameof(Settings.SRCDS.CSGOGamemode) && e.NewValue != null)
            {
                // Maps each gamemode to its game_mode, game_type and mapgroup values. For example,
                // Deathmatch sets game_mode 2, game_type 1 and "mg_allclassic". An enum value not
                // listed here leaves the three settings unchanged.
                switch ((SRCDSConfig.CSGOGamemodes)e.NewValue)
                {
                    case SRCDSConfig.CSGOGamemodes.ArmsRace:
                        Settings.SRCDS.game_mode = 0;
                        Settings.SRCDS.game_type = 1;
                        Settings.SRCDS.mapgroup = "mg_armsrace";
                        break;
                    case SRCDSConfig.CSGOGamemodes.ClassicCasual:
                        Settings.SRCDS.game_mode = 0;
                        Settings.SRCDS.game_type = 0;
                        Settings.SRCDS.mapgroup = "mg_active";
                        break;
                    case SRCDSConfig.CSGOGamemodes.ClassicCompetitive:
                        Settings.SRCDS.game_mode = 1;
                        Settings.SRCDS.game_type = 0;
                        Settings.SRCDS.mapgroup = "mg_active";
                        break;
                    case SRCDSConfig.CSGOGamemodes.Deathmatch:
                        Settings.SRCDS.game_mode = 2;
                        Settings.SRCDS.game_type = 1;
                        Settings.SRCDS.mapgroup = "mg_allclassic";
                        break;
                    case SRCDSConfig.CSGOGamemodes.Demolition:
                        Settings.SRCDS.game_mode = 1;
                        Settings.SRCDS.game_type = 1;
                        Settings.SRCDS.mapgroup = "mg_demolition";
                        break;
                    case SRCDSConfig.CSGOGamemodes.Wingman:
                        Settings.SRCDS.game_mode = 2;
                        Settings.SRCDS.game_type = 0;
                        Settings.SRCDS.mapgroup = "mg_active";
                        break;
                    case SRCDSConfig.CSGOGamemodes.Guardian:
                        Settings.SRCDS.game_mode = 0;
                        Settings.SRCDS.game_type = 4;
                        Settings.SRCDS.mapgroup = "mg_active";
                        break;
                    case SRCDSConfig.CSGOGamemodes.CoopStrike:
                        Settings.SRCDS.game_mode = 1;
                        Settings.SRCDS.game_type = 4;
                        Settings.SRCDS.mapgroup = "mg_active";
                        break;
                    case SRCDSConfig.CSGOGamemodes.DangerZone:
                        Settings.SRCDS.game_mode = 0;
                        Settings.SRCDS.game_type = 6;
                        Settings.SRCDS.mapgroup = "mg_active";
                        break;
                }
            }

            // Runs for every changed setting, whether or not it is the gamemode.
            Config.Save(Settings);
        }

        public override bool HasFrontendContent
        {
            get
            {
                return true;
            }
        }

        public override void PostInit()
        {
            // If the feature manager cannot provide the helper, this throws and the rest of
            // PostInit does not run.
            Steamcmdhelper sch = features.RequestFeature<Steamcmdhelper>() ?? throw new InvalidOperationException("SteamCMD Helper Plugin couldn't be loaded (Feature manager did not resolve a Steamcmdhelper). Please check your AMP logs.");

            // The helper's working directory comes from the SteamCMD path setting.
            sch.WorkingDirectory = Settings.SRCDS.SteamCMDPath;
            this.Steamcmd = sch;
            this.Steamcmd.SteamCMDConsoleOutput += (s, e) =>
            {
                // Each SteamCMD output line is passed to the app under the "SteamCMD" source name.
                app.InjectOutput("SteamCMD", e.Data);
            };

            // Runs last, after the Steamcmd property and the output hook are in place.
            app.PostInit();
        }

        public override IEnumerable<SettingStore> SettingStores
        {
            get
            {
                // Exposes the single settings object as the module's only setting store.
                return new[] { Settings };
            }
        }

        public void Dispose()
        {
            // The null-conditional makes Dispose a no-op when Init never created the app.
            this.app?.Dispose();
        }
    }
}
