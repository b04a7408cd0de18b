// Stand-in for SimHub's plugin SDK (SimHub.Plugins.dll): the host program is not on this machine.
// It holds the interfaces, attributes and extension methods the plugin calls; what a plugin
// registers is kept in its PluginManager so it can be read back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    public interface IWPFSettings : IPlugin
    {
        Control GetWPFSettingsControl(PluginManager pluginManager);
    }

    public interface IWPFSettingsV2 : IWPFSettings
    {
        ImageSource PictureIcon { get; }
        string LeftMenuTitle { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) { Description = description; }
        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) { Author = author; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>What the plugins registered: properties, events and actions, by name.</summary>
    public class PluginManager
    {
        internal readonly Dictionary<string, Func<object>> Properties = new Dictionary<string, Func<object>>();
        internal readonly HashSet<string> Events = new HashSet<string>();
        internal readonly Dictionary<string, Action<PluginManager, string>> Actions = new Dictionary<string, Action<PluginManager, string>>();

        /// <summary>Names of the events triggered so far, in order.</summary>
        public List<string> TriggeredEvents { get; } = new List<string>();

        public object GetPropertyValue(string name)
        {
            lock (Properties) return Properties.TryGetValue(name, out Func<object> getter) ? getter() : null;
        }

        public void TriggerAction(string name)
        {
            Action<PluginManager, string> action;
            lock (Actions) if (!Actions.TryGetValue(name, out action)) return;
            action(this, name);
        }
    }

    public static class PluginExtensions
    {
        private static PluginManager Manager(IPlugin plugin)
        {
            return plugin.PluginManager ?? (plugin.PluginManager = new PluginManager());
        }

        public static void AttachDelegate<T>(this IPlugin plugin, string name, Func<T> getter)
        {
            PluginManager m = Manager(plugin);
            lock (m.Properties) m.Properties[name] = () => getter();
        }

        public static void AddEvent(this IPlugin plugin, string name)
        {
            PluginManager m = Manager(plugin);
            lock (m.Events) m.Events.Add(name);
        }

        public static void TriggerEvent(this IPlugin plugin, string name)
        {
            PluginManager m = Manager(plugin);
            lock (m.Events)
                if (m.Events.Contains(name)) m.TriggeredEvents.Add(name);
        }

        public static void AddAction(this IPlugin plugin, string name, Action<PluginManager, string> action)
        {
            PluginManager m = Manager(plugin);
            lock (m.Actions) m.Actions[name] = action;
        }

        public static T ReadCommonSettings<T>(this IPlugin plugin, string key, Func<T> factory)
        {
            string path = CommonSettingsPath(plugin, key);
            if (File.Exists(path))
            {
                T value = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                if (value != null) return value;
            }
            return factory();
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string key, T value)
        {
            string path = CommonSettingsPath(plugin, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        private static string CommonSettingsPath(IPlugin plugin, string key)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "Common",
                plugin.GetType().Name + "." + key + ".json");
        }
    }
}

namespace SimHub
{
    /// <summary>SimHub's log: this stand-in writes to the console.</summary>
    public static class Logging
    {
        public static Logger Current { get; } = new Logger();
    }

    public class Logger
    {
        public void Info(string message) { Console.WriteLine("INFO  " + message); }
        public void Warn(string message) { Console.WriteLine("WARN  " + message); }
        public void Error(string message, Exception ex) { Console.WriteLine("ERROR " + message + (ex != null ? ": " + ex : "")); }
    }
}
