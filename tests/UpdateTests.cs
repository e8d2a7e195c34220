// Update and install through SteamCMD, with the steamcmd stand-in that the test build puts
// beside the tests.
namespace srcdsModule.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Builds an instance with steamcmd.sh copied from the test output folder into its
        /// SteamCmdPath. canInstall decides whether Instance.Install is called with the
        /// srcds-standin path, and that is the only difference between the two tests.
        /// </summary>
        private static Instance WithSteamCmd(bool canInstall)
        {
            // This prerelease setting is what the success line later checks as "(beta
            // prerelease)".
            var instance = new Instance(new() { ["BetaVersion"] = "prerelease" });
            Directory.CreateDirectory(instance.SteamCmdPath);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "steamcmd.sh"), Path.Combine(instance.SteamCmdPath, "steamcmd.sh"));
            if (canInstall)
                Instance.Install(Path.Combine(instance.SteamCmdPath, "srcds-standin"));
            instance.Load();
            return instance;
        }

        [Fact]
        public void Start_WithNothingInstalledUpdatesFirstAndThenRuns()
        {
            using Instance instance = WithSteamCmd(canInstall: true);

            // With nothing installed, the first Start reports the missing game file instead of OK.
            // The update that follows starts without another command.
            Assert.Contains(instance.Run("Start"), line => line.StartsWith("failed: The file for the SRCDS game you are trying to launch does not exist."));

            Assert.True(instance.WaitFor("console SteamCMD: Success! App '232250' (beta prerelease) fully installed."));
            Assert.True(instance.WaitFor("task Updating Team Fortress 2 Dedicated Server: Completed"));
            Assert.True(instance.WaitFor("state Stopped"));
            // Searched in the whole output after completion, because the halfway progress line has
            // already passed by then.
            Assert.Contains("task Updating Team Fortress 2 Dedicated Server: 50%", instance.Output.ToString());
            // Mark saves the current output position so the Ready wait only matches lines written
            // after the second Start.
            int mark = instance.Mark;
            Assert.Contains("OK", instance.Run("Start"));
            Assert.True(instance.WaitFor("state Ready", mark));
        }

        [Fact]
        public void Update_EndsFailedWhenSteamCmdFails()
        {
            using Instance instance = WithSteamCmd(canInstall: false);

            // With no install step, this update is expected to produce SteamCMD's error line, then
            // a Failed task, then a Failed state.
            instance.Run("Update");

            Assert.True(instance.WaitFor("console SteamCMD: Error! App '232250' state is 0x202 after update job."));
            Assert.True(instance.WaitFor("task Updating Team Fortress 2 Dedicated Server: Failed"));
            Assert.True(instance.WaitFor("state Failed"));
        }
    }
}
