// Stand-in for MelonLoader: the mod base class with its lifecycle hooks, the logger (to the console),
// preferences kept in memory and the UserData folder. The example and the tests do the loader's part.
// Also HarmonyX's UnpatchSelf, which Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The version and author are dropped here, while MelonLoader's attribute keeps both.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonBase
    {
        private MelonLogger.Instance logger;

        public MelonInfoAttribute Info => GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
        public MelonLogger.Instance LoggerInstance => logger ??= new MelonLogger.Instance(Info?.Name ?? GetType().Name);

        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string name;

            public Instance(string name) { this.name = name; }

            /// <summary>
            /// This writes only to standard output, while MelonLoader also writes each line to its
            /// log file.
            /// </summary>
            public void Msg(string txt) => Console.WriteLine("[" + name + "] " + txt);
            public void Warning(string txt) => Console.WriteLine("[" + name + "] [Warning] " + txt);
            public void Error(string txt) => Console.WriteLine("[" + name + "] [Error] " + txt);
        }
    }

    public static class MelonPreferences
    {
        /// <summary>
        /// Preferences are kept only in memory, so nothing is saved or loaded back, while
        /// MelonLoader keeps them in MelonPreferences.cfg under UserData.
        /// </summary>
        private static readonly Dictionary<string, MelonPreferences_Category> categories = new Dictionary<string, MelonPreferences_Category>();

        public static MelonPreferences_Category GetCategory(string identifier)
            => categories.TryGetValue(identifier, out var category) ? category : null;

        public static MelonPreferences_Category CreateCategory(string identifier)
            => categories[identifier] = new MelonPreferences_Category(identifier);
    }

    public class MelonPreferences_Category
    {
        private readonly Dictionary<string, MelonPreferences_Entry> entries = new Dictionary<string, MelonPreferences_Entry>();

        public MelonPreferences_Category(string identifier) { Identifier = identifier; }

        public string Identifier { get; }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier)
            => entries.TryGetValue(identifier, out var entry) ? entry as MelonPreferences_Entry<T> : null;

        // An entry that exists already keeps its value.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name, string description)
        {
            if (GetEntry<T>(identifier) is MelonPreferences_Entry<T> existing) return existing;
            var entry = new MelonPreferences_Entry<T> { Value = default_value };
            entries[identifier] = entry;
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// This path comes from the process's current directory, while MelonLoader puts UserData
        /// under its base directory, which is the game's folder by default.
        /// </summary>
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
