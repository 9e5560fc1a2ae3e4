// Stand-in for MelonLoader's preferences: categories and entries kept in UserData/MelonPreferences.cfg (TOML).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    /// <summary>Read from the file at first use in a process; written whole by Save().</summary>
    public static partial class MelonPreferences
    {
        static TomlDocument _doc;
        static readonly Dictionary<string, MelonPreferences_Category> Categories = new Dictionary<string, MelonPreferences_Category>();

        static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        /// <summary>The file's contents (loaded once); a missing or broken file counts as empty.</summary>
        internal static TomlDocument Doc
        {
            get
            {
                // The file is read once per process and then cached, so later edits to it are not
                // seen; MelonLoader also has a public Load() that reads the file again.
                if (_doc != null) return _doc;
                try { if (File.Exists(FilePath)) _doc = new TomlParser().Parse(File.ReadAllText(FilePath)); }
                catch (Exception e) { Console.Out.WriteLine("[MelonLoader] [ERROR] MelonPreferences.cfg: " + e.Message); }
                return _doc ??= TomlDocument.CreateEmpty();
            }
        }

        /// <summary>
        /// display_name is ignored here, whereas MelonLoader stores it on the category.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            if (!Categories.TryGetValue(identifier, out var c))
                Categories[identifier] = c = new MelonPreferences_Category(identifier);
            return c;
        }

        public static MelonPreferences_Category GetCategory(string identifier)
            => Categories.TryGetValue(identifier, out var c) ? c : null;

        /// <summary>Writes every category (also ones only read from the file) back to the file.</summary>
        public static void Save()
        {
            var doc = Doc;
            foreach (var c in Categories.Values)
            {
                var t = doc.ContainsKey(c.Identifier) ? doc.GetSubTable(c.Identifier) : null;
                if (t == null) { t = new TomlTable(); doc.PutValue(c.Identifier, t); }
                foreach (var e in c.Entries.Values) t.PutValue(e.Identifier, e.ToToml());
            }
            foreach (var kv in doc) if (kv.Value is TomlTable tt) tt.ForceNoInline = true;
            File.WriteAllText(FilePath, doc.SerializedValue);
        }
    }

    public partial class MelonPreferences_Category
    {
        internal readonly string Identifier;
        internal readonly Dictionary<string, MelonPreferences_Entry> Entries = new Dictionary<string, MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        /// <summary>An existing entry is returned as it is; a new one takes the file's value if there is a valid one.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null, bool is_hidden = false)
        {
            if (Entries.TryGetValue(identifier, out var old)) return (MelonPreferences_Entry<T>)old;
            // display_name, description and is_hidden are dropped here, whereas MelonLoader keeps
            // them on the entry.
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value };
            var doc = MelonPreferences.Doc;
            try
            {
                if (doc.ContainsKey(Identifier) && doc.GetSubTable(Identifier) is TomlTable t && t.ContainsKey(identifier))
                    e.Value = (T)MelonPreferences_Entry.FromToml(t.GetValue(identifier), typeof(T));
            }
            catch (Exception x) { Console.Out.WriteLine($"[MelonLoader] [WARNING] {Identifier}.{identifier} could not be read ({x.Message}) so the default is kept."); }
            Entries[identifier] = e;
            return e;
        }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier)
            => Entries.TryGetValue(identifier, out var e) ? e as MelonPreferences_Entry<T> : null;
    }

    public abstract partial class MelonPreferences_Entry
    {
        internal string Identifier;
        internal abstract TomlValue ToToml();

        /// <summary>bool, int, float, string and enums (written as their name).</summary>
        internal static TomlValue ToToml(object v) => v switch
        {
            bool b => b ? TomlBoolean.True : TomlBoolean.False,
            int i => new TomlLong(i),
            float f => new TomlDouble(double.Parse(f.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)),
            double d => new TomlDouble(d),
            _ => new TomlString(v?.ToString() ?? ""),
        };

        /// <summary>
        /// Only booleans, integers, floats and strings are read here, and enums by name with case
        /// ignored; MelonLoader converts other types, such as arrays, through Tomlet's mapper.
        /// </summary>
        internal static object FromToml(TomlValue v, Type type)
        {
            object raw = v switch
            {
                TomlBoolean b => b.Value,
                TomlLong l => l.Value,
                TomlDouble d => d.Value,
                TomlString s => s.Value,
                _ => throw new FormatException("unsupported value " + v.SerializedValue),
            };
            if (type.IsEnum) return Enum.Parse(type, raw.ToString(), true);
            return Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
        }
    }

    public partial class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        internal MelonPreferences_Entry() { }

        internal override TomlValue ToToml() => ToToml(Value);
    }
}
