// Stand-in for the game's mod loader (Celeste.Mod): modules, their settings and metadata, dependency checks,
// the dialog text, the logger, and LoadMod, which loads a mod folder as the loader does.
using System.Reflection;
using System.Xml.Linq;
using Monocle;
using YamlDotNet.Serialization;

namespace Celeste.Mod;

public abstract class EverestModule {
    public EverestModuleMetadata Metadata;
    public EverestModuleSettings _Settings;

    public virtual Type SettingsType => null;

    public abstract void Load();

    public abstract void Unload();

    /// <summary>
    /// Calls Create{Property}Entry(TextMenu, bool) on the settings for each settings property that has one.
    /// </summary>
    public void CreateModMenuSection(TextMenu menu, bool inGame) {
        foreach (var property in SettingsType.GetProperties()) {
            SettingsType.GetMethod($"Create{property.Name}Entry", [typeof(TextMenu), typeof(bool)])?.Invoke(_Settings, [menu, inGame]);
        }
    }
}

public class EverestModuleSettings {
}

public class EverestModuleMetadata {
    public string Name;
    public Version Version;
    public string DLL;
}

public static class Everest {
    public static List<EverestModule> Modules = new();

    public static void Register(EverestModule module) {
        Modules.Add(module);
        module.Load();
    }

    public static class Loader {
        /// <summary>
        /// True when a module of that name is registered with the same major version and at least that version.
        /// </summary>
        public static bool DependencyLoaded(EverestModuleMetadata dependency) => Modules.Any(m => m.Metadata.Name == dependency.Name
            && m.Metadata.Version.Major == dependency.Version.Major && m.Metadata.Version >= dependency.Version);

        /// <summary>
        /// Loads the mod in folder from its everest.yaml, with its settings from settingsFile when there is one, its
        /// dialog, sprites and atlas, then registers its module.
        /// </summary>
        public static EverestModule LoadMod(string folder, string settingsFile = null) {
            var yaml = new Deserializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(folder, "everest.yaml")))[0];
            var metadata = new EverestModuleMetadata { Name = (string)yaml["Name"], Version = new Version((string)yaml["Version"]), DLL = (string)yaml["DLL"] };
            var dll = Path.Combine(folder, metadata.DLL);
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == Path.GetFileNameWithoutExtension(dll))
                ?? Assembly.LoadFrom(dll);
            var module = (EverestModule)Activator.CreateInstance(assembly.GetTypes().First(t => t.IsSubclassOf(typeof(EverestModule))));
            module.Metadata = metadata;
            module._Settings = settingsFile != null ? (EverestModuleSettings)new Deserializer().Deserialize(File.ReadAllText(settingsFile), module.SettingsType) : null;
            module._Settings ??= (EverestModuleSettings)Activator.CreateInstance(module.SettingsType);
            foreach (var entry in File.ReadAllLines(Path.Combine(folder, "Dialog", "English.txt")).Select(l => l.Split('=', 2)).Where(e => e.Length == 2)) {
                Extensions.Dialog[entry[0].Trim()] = entry[1].Trim();
            }
            GFX.SpriteBank.Add(XDocument.Load(Path.Combine(folder, "Graphics", "Sprites.xml")));
            GFX.Game = new Atlas(Path.Combine(folder, "Graphics", "Atlases", "Gameplay"));
            Register(module);
            return module;
        }
    }
}

public static class Logger {
    public static void Log(string tag, string message) => Console.WriteLine($"[{tag}] {message}");
}

public static class Extensions {
    internal static readonly Dictionary<string, string> Dialog = new();

    /// <summary>
    /// The loaded text of a dialog key, or the key when there is none.
    /// </summary>
    public static string DialogClean(this string key) => Dialog.GetValueOrDefault(key, key);
}
