// Stand-in for the enums, interfaces and data types of the panel's SDK (ModuleShared), as the
// module uses them. The host program implements the services; the module implements the wrappers.
using System.Net;

namespace ModuleShared
{
    public enum ApplicationState { Stopped, PreStart, Starting, Ready, Restarting, Stopping, Sleeping, Updating, Failed }

    public enum TaskState { Running, Completed, Failed, Aborted }

    public enum SupportedOS { Windows, Linux }

    public enum VirtualizationType { None, Docker, Podman }

    #region Services the host implements

    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Chat(string user, RawString message);
        void ConsoleOutput(RawString message);
    }

    public interface IConfigSerializer
    {
        T Load<T>() where T : new();
        void Save(object settings);
    }

    public interface IPlatformInfo
    {
        VirtualizationType Virtualization { get; }
        bool DockerNetworkIsHostMode { get; }
        SupportedOS OS { get; }
    }

    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string name, string description, bool cancellable = false, bool indeterminate = false, bool hidden = false);
    }

    public interface IFeatureManager
    {
        T RequestFeature<T>() where T : class;
    }

    public interface IPluginMessagePusher
    {
        void Push(string message, string data);
    }

    #endregion

    #region Interfaces the module implements

    public interface IApplicationWrapper
    {
        ApplicationState State { get; }
        int MaxUsers { get; }
        string ApplicationName { get; }
        string ModuleName { get; }
        string BaseDirectory { get; set; }
        ActionResult Start();
        void Stop();
        void Restart();
        void Kill();
        ActionResult Sleep();
        RunningTask Update();
    }

    public interface IHasReadableConsole
    {
        event EventHandler<EventArgs<ConsoleEntry>> ConsoleEntryAdded;
    }

    public interface IHasWriteableConsole
    {
        void WriteLine(string message);
    }

    public interface IHasSimpleUserList
    {
        List<SimpleUser> Users { get; }
    }

    public abstract class AppModule
    {
        public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);
        public virtual bool HasFrontendContent => false;
        public virtual void PostInit() { }
        public virtual IEnumerable<SettingStore> SettingStores => [];
    }

    public abstract class WebMethodsBase
    {
    }

    #endregion

    #region Data

    public class ActionResult
    {
        public bool Status { get; private init; }
        public string Reason { get; private init; }
        public static ActionResult Success => new() { Status = true };
        public static ActionResult FailureReason(string reason) => new() { Reason = reason };
    }

    /// <summary>
    /// A task shown in the panel. The host can abort it; whoever runs it ends it.
    /// </summary>
    public class RunningTask(bool cancellable)
    {
        private int progressPercent;
        public bool Cancellable { get; } = cancellable;
        public TaskState State { get; private set; } = TaskState.Running;
        public event EventHandler<TaskStateChangedEventArgs> StateChanged;
        public event EventHandler<int> ProgressChanged;

        public int ProgressPercent
        {
            get => progressPercent;
            set { progressPercent = value; ProgressChanged?.Invoke(this, value); }
        }

        public void End(TaskState state, string reason)
        {
            State = state;
            StateChanged?.Invoke(this, new TaskStateChangedEventArgs(state, reason));
        }

        public void Abort() => End(TaskState.Aborted, "");
    }

    public class SimpleUser
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string SessionID { get; set; }
        public DateTime JoinTime { get; set; }
        public IPEndPoint RemoteEndpoint { get; set; }
        public Guid UID { get; } = Guid.NewGuid();
    }

    public class ConsoleEntry
    {
        public string Contents { get; set; }
        public string Source { get; set; }
        public Guid SourceId { get; set; }
        public string Type { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class EventArgs<T>(T data) : EventArgs
    {
        public T Data { get; } = data;
    }

    public class UserEventArgs(SimpleUser user) : EventArgs
    {
        public SimpleUser User { get; } = user;
    }

    public class UserChatEventArgs(SimpleUser user, string message) : UserEventArgs(user)
    {
        public string Message { get; } = message;
    }

    public class ApplicationStateChangeEventArgs(ApplicationState nextState) : EventArgs
    {
        public ApplicationState NextState { get; } = nextState;
    }

    public class TaskStateChangedEventArgs(TaskState newState, string reason) : EventArgs
    {
        public TaskState NewState { get; } = newState;
        public string Reason { get; } = reason;
    }

    public class SettingModifiedEventArgs(string settingName, object newValue) : EventArgs
    {
        public string SettingName { get; } = settingName;
        public object NewValue { get; } = newValue;
    }

    /// <summary>
    /// Text that is passed on as it is, without formatting.
    /// </summary>
    public class RawString(string value)
    {
        public static explicit operator RawString(string value) => new(value);
        public override string ToString() => value;
    }

    public class AMPProcess : System.Diagnostics.Process
    {
    }

    #endregion
}
