// Test helpers: a temporary instance folder with its config, the host example loaded over it, and a
// thread-safe transcript of what the host prints.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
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
        public int Port { get; }
        public int Mark => Output.ToString().Length;
        public string ServerFolder => Path.Combine(SteamCmdPath, Host.Module.CurrentApp.ID.ToString());

        /// <param name="srcds">Settings of the SRCDS section beside the loopback binding, a free port, a map and the SteamCMD path</param>
        public Instance(Dictionary<string, object> srcds = null, Dictionary<string, object> sourceTV = null)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var settings = new Dictionary<string, object>
            {
                ["ServerIPBinding"] = "127.0.0.1", ["ServerPortBinding"] = Port, ["Map"] = "cp_well", ["SteamCMDPath"] = SteamCmdPath
            };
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
        /// Copies the srcds stand-in, which the test build puts beside the tests, into that folder.
        /// </summary>
        public static void Install(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "srcds_linux*"))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
        }

        /// <summary>
        /// Installs the stand-in for the current app, starts it and waits until the app is Ready.
        /// </summary>
        public void StartServer()
        {
            Install(ServerFolder);
            int mark = Mark;
            Assert.Equal("OK", Run("Start").Last());
            Assert.True(WaitFor("state Ready", mark));
        }

        /// <summary>
        /// Sends a log line to the module's newest UDP log listener as the server would.
        /// </summary>
        public void SendLog(string line, bool stamped = true)
        {
            Match listener = Regex.Matches(Output.ToString(), @"UDP logger listener started on (\S+):(\d+)").Last();
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            byte[] packet = [0xFF, 0xFF, 0xFF, 0xFF, .. Encoding.UTF8.GetBytes($"RL {(stamped ? $"{DateTime.Now:MM/dd/yyyy - HH:mm:ss}: " : "")}{line}\n\0")];
            udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Parse(listener.Groups[1].Value), int.Parse(listener.Groups[2].Value)));
        }

        /// <summary>
        /// Waits until the transcript holds the text, counting from the position given.
        /// </summary>
        public bool WaitFor(string text, int from = 0, int seconds = 20) => Until(() => Output.ToString()[from..].Contains(text), seconds);

        /// <summary>
        /// Waits until the condition holds, or the time given runs out.
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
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
