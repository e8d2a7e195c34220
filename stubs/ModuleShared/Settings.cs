// Stand-in for the panel SDK's setting stores (ModuleShared): a store of sections whose public
// fields are the settings.
using System.Reflection;
using System.Text.Json;

namespace ModuleShared
{
    public abstract class SettingStore
    {
        public event EventHandler<SettingModifiedEventArgs> SettingModified;

        /// <summary>
        /// Sets the field of that name in whichever section holds it, and raises SettingModified.
        /// Text is taken as it is for strings, by name or number for enums, and as JSON otherwise.
        /// </summary>
        public void SetSetting(string name, string value)
        {
            var (section, field) = GetType().GetFields()
                .Where(f => f.FieldType.IsSubclassOf(typeof(SettingSectionStore)))
                .Select(s => (Section: s.GetValue(this), Field: s.FieldType.GetField(name)))
                .FirstOrDefault(s => s.Field != null);
            if (field == null)
                throw new ArgumentException($"No setting named {name}");

            object converted = field.FieldType == typeof(string) ? value
                : field.FieldType.IsEnum ? Enum.Parse(field.FieldType, value, true)
                : JsonSerializer.Deserialize(value, field.FieldType);
            field.SetValue(section, converted);
            SettingModified?.Invoke(this, new SettingModifiedEventArgs(name, converted));
        }
    }

    public abstract class SettingSectionStore
    {
        /// <summary>
        /// The command-line switch and value of each field whose WebSetting names a switch.
        /// </summary>
        /// <param name="includeEmpty">Whether null and empty values are included</param>
        public Dictionary<string, object> GetTaggedValues(bool includeEmpty)
        {
            var values = new Dictionary<string, object>();
            foreach (FieldInfo field in GetType().GetFields())
            {
                string paramSwitch = field.GetCustomAttribute<WebSetting>()?.ParamFieldName;
                object value = field.GetValue(this);
                if (string.IsNullOrEmpty(paramSwitch) || (!includeEmpty && string.IsNullOrEmpty(value?.ToString())))
                    continue;
                values[paramSwitch] = value is Enum e ? Convert.ChangeType(e, e.GetTypeCode()) : value;
            }
            return values;
        }
    }
}
