// Test helpers: a temporary instance folder with its config, the host example loaded over it, and a
// thread-safe transcript of what the host prints.
using System.Text;
using System.Text.Json;
using Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace srcdsModule.Tests
{
    public sealed class Transcript : TextWriter
    {
        private readonly StringBuilder text = new();
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value) { lock (text) text.Append(value); }
        public override void Write(string value) { lock (text) text.Append(value); }
        public override string ToString() { lock (text) return text.ToString(); }
    }

    public sealed class Instance : IDisposable
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("srcds-test-").FullName;
        public string SteamCmdPath => Path.Combine(Folder, "srcds");
        public string ConfigFile => Path.Combine(Folder, "SRCDSConfig.json");
        public Transcript Output { get; } = new();
        public ModuleHost Host { get; private set; }

        /// <param name="srcds">Settings of the SRCDS section beside the loopback binding and the SteamCMD path</param>
        public Instance(Dictionary<string, object> srcds = null, Dictionary<string, object> sourceTV = null)
        {
            var settings = new Dictionary<string, object> { ["ServerIPBinding"] = "127.0.0.1", ["SteamCMDPath"] = SteamCmdPath };
            foreach (var pair in srcds ?? [])
                settings[pair.Key] = pair.Value;
            File.WriteAllText(ConfigFile, JsonSerializer.Serialize(new { SRCDS = settings, SourceTV = sourceTV ?? [] }));
        }

        public ModuleHost Load(HostPlatform platform = null) => Host = new ModuleHost(Folder, Output, platform);

        /// <returns>The lines the host printed while it ran the command</returns>
        public string[] Run(string command)
        {
            int start = Output.ToString().Length;
            Host.Execute(command);
            return Output.ToString()[start..].Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Waits until the transcript holds the text, counting from the position given.
        /// </summary>
        public bool WaitFor(string text, int from = 0, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!Output.ToString()[from..].Contains(text))
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            try
            {
                if (Host?.App.ApplicationProcess is { } process && !process.HasExited)
                    Host.App.Kill();
            }
            catch (InvalidOperationException)
            {
                // The process was never started.
            }
            Host?.Dispose();
            Thread.Sleep(100);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
