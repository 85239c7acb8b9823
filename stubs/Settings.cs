// Stand-in for the host script editor's settings (Quest.PowerGUI), which cannot be had here. The
// settings are a real XML file in ProductFolder.UserDataFolder:
//   <Settings><Editor FontName="..." FontSize="10" LineNumbers="true"/>
//             <Shell><Loaded Name="..." Type="Snapin"/><Additional Name="..." Type="Module"/></Shell></Settings>
// Logging, the global settings and the config folder's preparation are plain.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Quest.PowerGUI.Engine.Shell.Host;

namespace Quest.PowerGUI
{
    public static class ProductFolder
    {
        static ProductFolder()
        {
            UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PowerShellScriptEditor");
        }

        /// <summary>Where the user's settings are kept; a test or run may point it elsewhere.</summary>
        public static string UserDataFolder { get; set; }

        public static class SpecialFile
        {
            public const string EditorConfig = "ScriptEditor.config";
            public const string OldEditorConfig = "ScriptEditor.old.config";
            public const string EditorLog = "ScriptEditor.log";
        }
    }

    public abstract class SettingsManager : IDisposable
    {
        public const string ID_SHELLPART = "Shell";

        protected SettingsManager()
        {
            DialogSettings = new DialogSettings();
        }

        public static SettingsManager Current { get; set; }
        public static ConsoleSettings ConsoleSettings { get; set; }

        public DialogSettings DialogSettings { get; private set; }
        public Logger Logger { get; set; }

        public abstract void Load();

        /// <summary>Writes the named part back to the file.</summary>
        public abstract void SavePart(string id);

        /// <summary>The named part of the settings, made empty when missing.</summary>
        public abstract XElement Part(string id);

        public void Dispose()
        {
        }
    }

    public class XMLSettingsManager : SettingsManager
    {
        private readonly string _path;
        private XDocument _document;

        /// <summary>The user's config file in the settings folder, read when first used.</summary>
        public XMLSettingsManager()
            : this(Path.Combine(ProductFolder.UserDataFolder, ProductFolder.SpecialFile.EditorConfig))
        {
        }

        public XMLSettingsManager(string path)
        {
            _path = path;
        }

        public static bool FileExists(string path, string oldPath)
        {
            return File.Exists(path) || File.Exists(oldPath);
        }

        public static void CreateEmptyConfigFile(string path, bool overwrite)
        {
            if (!overwrite && File.Exists(path)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new XDocument(new XElement("Settings")).Save(path);
        }

        /// <summary>Throws when the file is missing or malformed.</summary>
        public override void Load()
        {
            _document = XDocument.Load(_path);
        }

        public override void SavePart(string id)
        {
            var saved = XDocument.Load(_path);
            var old = saved.Root.Element(id);
            if (old != null) old.Remove();
            saved.Root.Add(new XElement(Part(id)));
            saved.Save(_path);
        }

        public override XElement Part(string id)
        {
            if (_document == null) Load();
            var part = _document.Root.Element(id);
            if (part == null) _document.Root.Add(part = new XElement(id));
            return part;
        }
    }

    public class DialogSettings
    {
        public DialogSettings()
        {
            LogOptions = new LogOptions();
        }

        public LogOptions LogOptions { get; private set; }
    }

    public class LogOptions
    {
        public SourceLevels LogLevel { get; set; }
        public bool EraseLogOnExit { get; set; }
    }

    public class Logger
    {
        public Logger(string fileName)
        {
            LogPath = Path.Combine(ProductFolder.UserDataFolder, fileName);
        }

        public string LogPath { get; private set; }
        public SourceLevels SourceLevel { get; set; }
        public bool EraseLogOnExit { get; set; }
    }

    public class ConsoleSettings
    {
        public ConsoleSettings(SettingsManager settings)
        {
            Settings = settings;
        }

        public SettingsManager Settings { get; private set; }
    }

    /// <summary>Plain: keeps the global settings.</summary>
    public static class PowerGUISettings
    {
        public static SettingsManager Settings { get; private set; }

        public static void InitSettings(SettingsManager settings)
        {
            Settings = settings;
        }
    }

    public static class PrepareConfigFolder
    {
        public static void PrepareConfig()
        {
            Directory.CreateDirectory(ProductFolder.UserDataFolder);
        }
    }

    /// <summary>Reads and writes the shell's snap-in lists.</summary>
    public static class ConfigUtils
    {
        public static List<SnapinInfo> GetLoadedSnapins(SettingsManager settings)
        {
            return settings.Part(SettingsManager.ID_SHELLPART).Elements("Loaded")
                .Select(e => new SnapinInfo((string)e.Attribute("Name"), (SnapinType)Enum.Parse(typeof(SnapinType), (string)e.Attribute("Type") ?? "Snapin"))).ToList();
        }

        public static void PutLoadedSnapins(SettingsManager settings, IEnumerable<SnapinInfo> snapins)
        {
            Put(settings, "Loaded", snapins);
        }

        public static void PutAdditionalSnapins(SettingsManager settings, IEnumerable<SnapinInfo> snapins)
        {
            Put(settings, "Additional", snapins);
        }

        private static void Put(SettingsManager settings, string name, IEnumerable<SnapinInfo> snapins)
        {
            var part = settings.Part(SettingsManager.ID_SHELLPART);
            part.Elements(name).Remove();
            part.Add(snapins.Select(s => new XElement(name, new XAttribute("Name", s.Name), new XAttribute("Type", s.Type))));
        }
    }
}
