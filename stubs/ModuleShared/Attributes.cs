// Stand-in for the attributes of the panel's SDK (ModuleShared): plain markers, keeping as
// properties only what the module's host reads.
namespace ModuleShared
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AMPDependency(params string[] dependencies) : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class WebSetting(string name, string description, bool requiresRestart, string paramFieldName,
        string inputType, string enumValues, bool hidden, string placeholder, string suffix, string tag,
        object maxLength, int order) : Attribute
    {
        /// <summary>
        /// The command-line switch that passes this setting, such as +map; empty for none.
        /// </summary>
        public string ParamFieldName { get; } = paramFieldName;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ProvisionSetting(string name, string type, object defaultValue, string displayName = null, string pattern = null) : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StringSelectionSource(Type sourceType, string methodName, bool allowCustom, bool multiple) : Attribute
    {
        public Type SourceType { get; } = sourceType;
        public string MethodName { get; } = methodName;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RelatedSetting(string settingName) : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class InlineAction(string module, string method, string label, string target, bool confirm) : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StoreEncrypted(bool encrypt) : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class InsecureAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class EnumDisplayName(string name, string description, string icon) : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class UserAction(string label) : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class JSONMethod : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ScheduleableTask(string description = null) : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Event)]
    public class ScheduleableEvent(string description) : Attribute
    {
    }

    /// <summary>
    /// Marks a method of an AppServerBase as a handler for output lines that match RegexString.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class MessageHandler : Attribute
    {
        public string RegexString { get; set; }
        public bool Compiled { get; set; }
    }
}
