// Stand-in for MelonLoader, the host that loads the mod: the members the mod calls, working for
// real. Preferences are kept in UserData/MelonPreferences.cfg as TOML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MelonLoader.Utils;
using Tomlet;
using Tomlet.Models;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    public abstract class MelonMod
    {
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        public virtual void OnEarlyInitializeMelon() { }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Prints only the bare text to the console, without the timestamp, mod name or log file
        /// that MelonLoader's logger adds.
        /// </summary>
        public static void Msg(string txt) => Console.WriteLine(txt);
        public static void Warning(string txt) => Console.WriteLine("[WARNING] " + txt);
        public static void Error(string txt) => Console.WriteLine("[ERROR] " + txt);
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static TomlDocument _document;

        private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        // The file as it was on disk, read once; sections of other mods are written back untouched.
        private static TomlDocument Document
        {
            get
            {
                if (_document == null)
                    _document = File.Exists(FilePath) ? new TomlParser().Parse(File.ReadAllText(FilePath)) : TomlDocument.CreateEmpty();
                return _document;
            }
        }

        /// <summary>
        /// display_name is ignored in this stub, while MelonLoader keeps it as the category's
        /// display name.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            var category = new MelonPreferences_Category(identifier);
            Categories.Add(category);
            return category;
        }

        public static void Save()
        {
            foreach (var category in Categories)
            {
                var table = new TomlTable();
                foreach (var entry in category.Entries)
                {
                    TomlValue value = entry.ToToml();
                    value.Comments.PrecedingComment = entry.DisplayName;
                    table.Entries[entry.Identifier] = value;
                }
                Document.Entries[category.Identifier] = table;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, Document.SerializedValue);
        }

        // The file's value for a key, or null where it has none.
        internal static TomlValue Stored(string category, string key)
        {
            if (Document.TryGetValue(category, out TomlValue table) && table is TomlTable t && t.TryGetValue(key, out TomlValue value))
                return value;
            return null;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();
        public string Identifier { get; }

        internal MelonPreferences_Category(string identifier) => Identifier = identifier;

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name)
        {
            T value = default_value;
            TomlValue stored = MelonPreferences.Stored(Identifier, identifier);
            if (stored != null)
            {
                try { value = TomletMain.To<T>(stored); }
                catch (Exception ex)
                {
                    MelonLogger.Warning($"[MelonPreferences] {Identifier}.{identifier}: '{stored.SerializedValue}' is not a {typeof(T).Name}, default kept ({ex.Message})");
                }
            }
            var entry = new MelonPreferences_Entry<T>(identifier, display_name, value);
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        public string DisplayName { get; protected set; }
        internal abstract TomlValue ToToml();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal MelonPreferences_Entry(string identifier, string displayName, T value)
        {
            Identifier = identifier;
            DisplayName = displayName;
            Value = value;
        }

        internal override TomlValue ToToml() => TomletMain.ValueFrom(Value);
    }

    /// <summary>
    /// Coroutines on the game's frame loop. A coroutine runs to its first yield when started, then
    /// on later frames; a yielded IEnumerator runs nested, WaitForSecondsRealtime waits on the
    /// frame clock and anything else waits one frame.
    /// </summary>
    public static class MelonCoroutines
    {
        private sealed class Routine
        {
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public float WaitUntil;
            public int StartFrame;
        }

        private static readonly List<Routine> Running = new List<Routine>();
        private static int _frame;

        public static object Start(IEnumerator routine)
        {
            var r = new Routine { StartFrame = _frame };
            r.Stack.Push(routine);
            if (Step(r)) Running.Add(r);
            return routine;
        }

        internal static void RunFrame()
        {
            _frame++;
            foreach (var r in Running.ToArray())
            {
                if (r.StartFrame == _frame || Time.unscaledTime < r.WaitUntil) continue;
                if (!Step(r)) Running.Remove(r);
            }
        }

        // Runs the coroutine to its next wait; false once it has finished or failed.
        private static bool Step(Routine r)
        {
            try
            {
                while (r.Stack.Count > 0)
                {
                    IEnumerator top = r.Stack.Peek();
                    if (!top.MoveNext())
                    {
                        r.Stack.Pop();
                        continue;
                    }
                    if (top.Current is IEnumerator nested)
                    {
                        r.Stack.Push(nested);
                        continue;
                    }
                    if (top.Current is WaitForSecondsRealtime wait)
                        r.WaitUntil = Time.unscaledTime + wait.waitTime;
                    return true;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[MelonCoroutines] coroutine failed: " + ex);
            }
            return false;
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string GameRootDirectory { get; internal set; }
        public static string ModsDirectory => Path.Combine(GameRootDirectory, "Mods");
        public static string UserDataDirectory => Path.Combine(GameRootDirectory, "UserData");
        public static string UserLibsDirectory => Path.Combine(GameRootDirectory, "UserLibs");
    }
}
