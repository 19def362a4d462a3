// Stand-in for Unity's UnityEngine.PlayerPrefs: string preferences kept in memory for the process.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in memory and are lost when the process ends, whereas Unity saves them
        /// to disk.
        /// </summary>
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue)
        {
            lock (strings)
            {
                return strings.TryGetValue(key, out string value) ? value : defaultValue;
            }
        }

        public static void SetString(string key, string value)
        {
            lock (strings)
            {
                strings[key] = value;
            }
        }

        public static void DeleteKey(string key)
        {
            lock (strings)
            {
                strings.Remove(key);
            }
        }

        internal static void Clear()
        {
            lock (strings)
            {
                strings.Clear();
            }
        }
    }
}
