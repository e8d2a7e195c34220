// Stand-in for the panel SDK's base class of an application server (ModuleShared): the state, the
// process, the console and the [MessageHandler] dispatch of output lines.
using System.Reflection;
using System.Text.RegularExpressions;

namespace ModuleShared
{
    public abstract class AppServerBase : IHasReadableConsole
    {
        private ApplicationState state;
        private readonly List<(Regex Regex, MethodInfo Method)[]> handlers;

        protected AppServerBase(object owner)
        {
            // One entry a handler method, in declaration order, with every regex it is tagged with.
            handlers = [.. GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .OrderBy(m => m.MetadataToken)
                .Select(m => m.GetCustomAttributes<MessageHandler>()
                    .Select(a => (new Regex(a.RegexString, a.Compiled ? RegexOptions.Compiled : RegexOptions.None), m))
                    .ToArray())
                .Where(h => h.Length > 0)];
        }

        public event EventHandler<ApplicationStateChangeEventArgs> StateChanged;
        public event EventHandler<EventArgs<ConsoleEntry>> ConsoleEntryAdded;

        public ApplicationState State
        {
            get => state;
            set
            {
                state = value;
                StateChanged?.Invoke(this, new ApplicationStateChangeEventArgs(value));
            }
        }

        public AMPProcess ApplicationProcess { get; set; }
        public DateTime StartTime { get; set; }

        public void AddConsoleEntry(ConsoleEntry entry)
        {
            ConsoleEntryAdded?.Invoke(this, new EventArgs<ConsoleEntry>(entry));
        }

        /// <summary>
        /// Shows a line that comes from another source than the server, such as SteamCMD.
        /// </summary>
        public void InjectOutput(string source, string text)
        {
            AddConsoleEntry(new ConsoleEntry { Contents = text, Source = source, Type = "Console", Timestamp = DateTime.UtcNow });
        }

        /// <summary>
        /// Tries the [MessageHandler] methods in declaration order; the first that returns true ends it.
        /// </summary>
        /// <returns>True when a handler took the line</returns>
        public bool ProcessOutput(string line)
        {
            foreach (var handler in handlers)
            {
                Match match = handler.Select(h => h.Regex.Match(line)).FirstOrDefault(m => m.Success);
                if (match != null && (bool)handler[0].Method.Invoke(this, [match]))
                    return true;
            }
            return false;
        }
    }
}
