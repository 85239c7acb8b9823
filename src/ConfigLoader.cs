/*
 * Loads the editor's user configuration once per process and then attaches a PowerShell shell to
 * it. LoadSettings makes sure a user config file exists and loads it under a static lock. It then
 * builds console settings and a logger, asks the debugger for the current shell, records the
 * shell's modules and snap-ins in the console settings and imports its commands. A static flag
 * makes later calls return early, but it is set only after the shell phase finishes without an
 * uncaught error. A failure in the first phase is logged and rethrown.
 */
using log4net;
using Quest.PowerGUI;
using Quest.PowerGUI.Engine.Shell;
using Quest.PowerGUI.Engine.Shell.Host;
using Quest.PowerGUI.ScriptEditor;
using Quest.PowerGUI.ScriptEditor.Shared;
using Quest.PowerGUI.ScriptEditor.Shared.Debugger;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PowerGui.AddOn.Impl
{
    [Export]
    public class ConfigLoader
    {
        /// <summary>
        /// Set by LoadSettings to the shell the debugger returns; it stays null on an instance
        /// whose call returned early.
        /// </summary>
        public IShellPart Shell { get; private set; }
        public SettingsManager SettingsManager { get; private set; }

        [Import]
        public PowerShellDebugger Debugger { get; set; }


        public void Callback(HostCallbackParameter param)
        {
            Trace.WriteLine(String.Format("ConfigLoader: MainHostCallback: Type: {0} Message: {1}", param.Type, param.Message));
        }

        public void LoadSettings()
        {
            Log.Debug("Entering LoadSettings().");
            // The flag is static, so only the first successful call in the process does the work;
            // a later call, even on another instance, returns here and leaves that instance's
            // Shell and SettingsManager unset.
            if (loaded) return;

            try
            {
                Logger logger = null;

                string userConfigPath = Path.Combine(ProductFolder.UserDataFolder,
                                                     ProductFolder.SpecialFile.EditorConfig);
                string oldUserConfigPath = Path.Combine(ProductFolder.UserDataFolder,
                                                        ProductFolder.SpecialFile.OldEditorConfig);
                // Both the current and the older config file name are checked, so an empty file is
                // created only when neither exists.
                if (!XMLSettingsManager.FileExists(userConfigPath, oldUserConfigPath))
                {
                    Log.InfoFormat("PowerGUI config file [{0}] does not exist.", userConfigPath);
                    XMLSettingsManager.CreateEmptyConfigFile(userConfigPath, false);
                }

                using (SettingsManager preloadedSettingsManager = new XMLSettingsManager())
                using (SettingsManager settingsManager = new XMLSettingsManager(userConfigPath))
                {
                    // Current is set before Load, so anything reading SettingsManager.Current
                    // during the remaining steps gets the manager for the user file.
                    SettingsManager.Current = settingsManager;

                    lock (Locker)
                    {
                        try
                        {
                            settingsManager.Load();
                        }
                        catch
                        {
                            // If the file cannot be loaded it is recreated empty and loaded once
                            // more; a second failure reaches the outer catch, which logs and
                            // rethrows.
                            XMLSettingsManager.CreateEmptyConfigFile(userConfigPath, true);

                            settingsManager.Load();
                        }

                        //initialize Editor Settings with User's config
                        EditorSettings.Instance.Load(settingsManager);

                        //Turn on check of logging levels
                        settingsManager.DialogSettings.LogOptions.LogLevel = SourceLevels.Information;
                        settingsManager.DialogSettings.LogOptions.EraseLogOnExit = false;

                        logger = new Logger(ProductFolder.SpecialFile.EditorLog)
                        {
                            SourceLevel = SourceLevels.Information,
                            EraseLogOnExit = false
                        };
                        settingsManager.Logger = logger;
                        string t = logger.LogPath; //Shut up resharper.

                        // Product and console settings are built from the manager created without
                        // a path, not from the user file, and the console settings then share the
                        // user manager's logger.
                        PowerGUISettings.InitSettings(preloadedSettingsManager);
                        SettingsManager.ConsoleSettings = new ConsoleSettings(preloadedSettingsManager);
                        SettingsManager.ConsoleSettings.Settings.Logger = settingsManager.Logger;
                        try
                        {
                            // A failure here is only logged, so the property assignment below
                            // still happens.
                            PrepareConfigFolder.PrepareConfig();
                        }
                        catch (Exception e)
                        {
                            Log.Error("Failed to prepare config.", e);
                        }                       
                        SettingsManager = settingsManager;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to setup configuration.", e);
                System.Diagnostics.Trace.WriteLine(e.Message);
                throw;
            }

            try
            {
                 // The delegate gives the shell its snap-ins by reading
                 // SettingsManager.ConsoleSettings, which only the first phase fills.
                 Shell = Debugger.Debugger.GetCurrentMonadShell(RunScriptMode.Normal,
                                                                   delegate
                                                                   {
                                                                       return
                                                                           ConfigUtils.GetLoadedSnapins(
                                                                               SettingsManager.ConsoleSettings.Settings);
                                                                   });
                if (Shell != null)
                {
                    // The query runs on the current thread and is not nested. Its result feeds the
                    // loaded set and, filtered to snap-in type, the additional set, and then the
                    // shell part is saved.
                    ScriptParameters parameters = new ScriptParameters {NewThread = false, Nested = false};
                    IEnumerable<SnapinInfo> modulesSnapins = Shell.GetModulesSnapins(false, parameters);
                    ConfigUtils.PutLoadedSnapins(SettingsManager.ConsoleSettings.Settings, modulesSnapins);
                    ConfigUtils.PutAdditionalSnapins(SettingsManager.ConsoleSettings.Settings, modulesSnapins.Where(m=>m.Type ==SnapinType.Snapin));
                    SettingsManager.ConsoleSettings.Settings.SavePart(SettingsManager.ID_SHELLPART);
                    try
                    {
                        CmdLetImporter.ImportCommands(Shell, SettingsManager.ConsoleSettings.Settings);
                        PSSyntaxEditorControl.InitializeProviderISense(Shell, Debugger.Debugger);
                    }
                    catch (Exception e)
                    {
                        // Import errors are only logged; loading is still marked complete below.
                        Log.Error("Failed to import commands", e);
                    }
                }
               loaded = true;
            }
            catch(Exception e)
            {
                // Errors from the shell phase are swallowed and leave the flag false, so a later
                // call retries the whole sequence.
                Log.Error("Failed to load config settings.",e );
            }
               Log.Debug("Leaving ConfigLoader.");
        }
        /// <summary>
        /// Static, so every instance serializes the config load on the same lock.
        /// </summary>
        readonly static object Locker = new object();
        private static bool loaded;
        private static readonly ILog Log = LogManager.GetLogger(typeof(ConfigLoader));
    }
}
