// Stand-in for the panel SDK's helpers (ModuleShared) that the module calls.
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ModuleShared
{
    public static class SelectionSources
    {
        /// <summary>
        /// This machine's IPv4 addresses, each as key and value.
        /// </summary>
        public static Dictionary<string, string> SpecificIPSelectionSource()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())
                .Distinct()
                .ToDictionary(ip => ip, ip => ip);
        }
    }

    public static class Extensions
    {
        public static string AsFileTimestamp(this DateTime time) => time.ToString("yyyy-MM-dd_HH-mm-ss");

        /// <summary>
        /// Adds each pair, replacing the value of a key that is there already.
        /// </summary>
        public static void UpdateRange<TKey, TValue>(this IDictionary<TKey, TValue> target, IEnumerable<KeyValuePair<TKey, TValue>> pairs)
        {
            foreach (var pair in pairs)
                target[pair.Key] = pair.Value;
        }

        public static void AddEnvironmentVariable(this ProcessStartInfo info, string key, string value) => info.Environment[key] = value;
    }
}
