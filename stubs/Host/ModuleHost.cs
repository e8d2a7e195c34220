// Host example: does the panel's part for the module and no more. It creates the services, loads
// ModuleMain, prints what the module reports and runs typed commands against it.
using System.Collections;
using System.Reflection;
using ModuleShared;
using srcdsModule;
using steamcmdplugin;

namespace Host
{
    public sealed class ModuleHost : IDisposable
    {
        private readonly TextWriter output;

        /// <param name="configFolder">Where the settings file is kept</param>
        public ModuleHost(string configFolder, TextWriter output, HostPlatform platform = null)
        {
            this.output = output;
            Tasks = new TaskManager(output);
            Module = new ModuleMain(new ConsoleLogger(output), new JsonConfigSerializer(configFolder), platform ?? new HostPlatform(),
                Tasks, new FeatureManager(new Steamcmdhelper(Tasks)), new MessagePusher(output));
            Module.Init(out IApplicationWrapper app, out WebMethodsBase web);
            App = (SRCDSApp)app;
            Web = web;

            App.StateChanged += (s, e) => output.WriteLine($"state {e.NextState}");
            App.ConsoleEntryAdded += (s, e) => output.WriteLine($"console {e.Data.Source}: {e.Data.Contents}");
            foreach (EventInfo ev in App.GetType().GetEvents().Where(e => e.IsDefined(typeof(ScheduleableEvent))))
            {
                EventHandler<EventArgs> print = (s, e) => output.WriteLine($"event {ev.Name}{Describe(e)}");
                ev.AddEventHandler(App, Delegate.CreateDelegate(ev.EventHandlerType, print.Target, print.Method));
            }
            Module.PostInit();
        }

        public ModuleMain Module { get; }
        public SRCDSApp App { get; }
        public WebMethodsBase Web { get; }
        public TaskManager Tasks { get; }

        private static string Describe(EventArgs e) => e switch
        {
            UserChatEventArgs chat => $": {chat.User.Name}: {chat.Message}",
            UserEventArgs user => $": {user.User.Name}",
            _ => ""
        };

        /// <summary>
        /// Runs one typed command and prints what comes back.
        /// </summary>
        public void Execute(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            SettingStore settings = Module.SettingStores.First();
            switch (words[0])
            {
                case "set":
                    settings.SetSetting(words[1], line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(2) ?? "");
                    break;
                case "list":
                    FieldInfo field = settings.GetType().GetFields().Select(s => s.FieldType.GetField(words[1])).First(f => f != null);
                    var source = field.GetCustomAttribute<StringSelectionSource>();
                    Print(source.SourceType.GetMethod(source.MethodName).Invoke(null, [settings, App]));
                    break;
                case "cancel":
                    lock (Tasks.Tasks)
                        Tasks.Tasks.LastOrDefault(t => t.Cancellable && t.State == TaskState.Running)?.Abort();
                    break;
                case "users":
                    foreach (SimpleUser user in App.Users.ToList())
                        output.WriteLine($"user {user.Name} {user.Id} {user.SessionID} {user.RemoteEndpoint}");
                    break;
                default:
                    Call(line, words);
                    break;
            }
        }

        /// <summary>
        /// Calls a [JSONMethod] of WebMethods, a [ScheduleableTask] of the app, or WriteLine.
        /// </summary>
        private void Call(string line, string[] allWords)
        {
            string name = allWords[0];
            var methods = Web.GetType().GetMethods().Where(m => m.IsDefined(typeof(JSONMethod))).Select(m => (Target: (object)Web, Method: m))
                .Concat(App.GetType().GetMethods().Where(m => m.IsDefined(typeof(ScheduleableTask)) || m.Name == nameof(App.WriteLine)).Select(m => (Target: (object)App, Method: m)));
            var (target, method) = methods.FirstOrDefault(m => m.Method.Name == name);
            if (method == null)
                throw new ArgumentException($"No command named {name}");

            ParameterInfo[] parameters = method.GetParameters();
            string[] words = line.Split(' ', parameters.Length + 1, StringSplitOptions.RemoveEmptyEntries);
            object[] arguments = parameters.Select((p, i) => p.ParameterType == typeof(string[])
                    ? allWords[(i + 1)..]
                    : Convert.ChangeType(words[i + 1], p.ParameterType))
                .ToArray();
            try
            {
                Print(method.Invoke(target, arguments));
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        private void Print(object result)
        {
            if (result is ActionResult action)
                output.WriteLine(action.Status ? "OK" : $"failed: {action.Reason}");
            else if (result is IEnumerable items and not string)
                foreach (object item in items)
                    output.WriteLine(item);
        }

        public void Dispose() => Module.Dispose();
    }
}
