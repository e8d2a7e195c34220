// Host example: the panel's services that the module takes, in their plainest working form. Not the
// panel itself.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using ModuleShared;

namespace Host
{
    public class ConsoleLogger(TextWriter output) : ILogger
    {
        public void Debug(string message) => output.WriteLine($"debug: {message}");
        public void Info(string message) => output.WriteLine($"info: {message}");
        public void Warning(string message) => output.WriteLine($"warning: {message}");
        public void Chat(string user, RawString message) => output.WriteLine($"chat log: {user}: {message}");
        public void ConsoleOutput(RawString message) => output.WriteLine($"log: {message}");
    }

    /// <summary>
    /// Keeps each settings type as a JSON file named after it in the instance folder.
    /// </summary>
    public class JsonConfigSerializer(string folder) : IConfigSerializer
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            IncludeFields = true,
            WriteIndented = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                // The settings are the public fields; properties, such as the module, are not saved.
                Modifiers = { info => info.Properties.Where(p => p.AttributeProvider is PropertyInfo).ToList().ForEach(p => info.Properties.Remove(p)) }
            }
        };

        private string PathOf(Type type) => Path.Combine(folder, type.Name + ".json");

        public T Load<T>() where T : new()
        {
            return File.Exists(PathOf(typeof(T))) ? JsonSerializer.Deserialize<T>(File.ReadAllText(PathOf(typeof(T))), Options) : new T();
        }

        public void Save(object settings)
        {
            File.WriteAllText(PathOf(settings.GetType()), JsonSerializer.Serialize(settings, settings.GetType(), Options));
        }
    }

    /// <summary>
    /// This machine as a plain host, not a container, unless told otherwise.
    /// </summary>
    public class HostPlatform : IPlatformInfo
    {
        public VirtualizationType Virtualization { get; set; } = VirtualizationType.None;
        public bool DockerNetworkIsHostMode { get; set; }
        public SupportedOS OS => OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux;
    }

    public class TaskManager(TextWriter output) : IRunningTasksManager
    {
        public List<RunningTask> Tasks { get; } = [];

        public RunningTask CreateTask(string name, string description, bool cancellable = false, bool indeterminate = false, bool hidden = false)
        {
            var task = new RunningTask(cancellable);
            task.ProgressChanged += (s, percent) => output.WriteLine($"task {name}: {percent}%");
            task.StateChanged += (s, e) => output.WriteLine($"task {name}: {e.NewState} {e.Reason}");
            lock (Tasks)
                Tasks.Add(task);
            output.WriteLine($"task {name}: started, {description}");
            return task;
        }
    }

    public class FeatureManager(params object[] features) : IFeatureManager
    {
        public T RequestFeature<T>() where T : class => features.OfType<T>().FirstOrDefault();
    }

    public class MessagePusher(TextWriter output) : IPluginMessagePusher
    {
        public void Push(string message, string data) => output.WriteLine($"push {message}: {data}");
    }
}
