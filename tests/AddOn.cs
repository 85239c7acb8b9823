/*
 * Drives the add-on end to end by composing it through MEF the way a host would, with settings
 * kept in a fresh temporary folder and its editor and console shown in a real form. TestHost
 * supplies the host export, and AddOn builds the container, records every debugger event as a
 * short string, and offers helpers to open a script, run it and wait. The constructor must run
 * before any helper, since it points the user data folder at the new folder and resets the config
 * loader before composing. Dispose closes the form and container and then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PowerGui.AddOn.Impl;
using PowerGui.AddOn.Interfaces;
using Quest.PowerGUI;
using Quest.PowerGUI.ScriptEditor.Shared.Debugger;
using StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Host export that the composed parts import, so the add-on finds its host inside the test
    /// process.
    /// </summary>
    [Export(typeof(IPowerGui))]
    public class TestHost : IPowerGui
    {
        /// <summary>
        /// The add-on's install path is the test's output directory, so files it reads beside
        /// itself come from there.
        /// </summary>
        public string InstallPath { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        /// <summary>
        /// Filled in by the container from the add-on's own debugger export during composition.
        /// </summary>
        [Import]
        public IDebugger Debugger { get; set; }
    }

    /// <summary>
    /// The add-on composed as the example host composes it, with its settings in a new folder,
    /// shown in a form. Records the debugger's events.
    /// </summary>
    public sealed class AddOn : IDisposable
    {
        /// <summary>
        /// A new GUID-named folder per instance, so tests never share settings files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        public readonly IConsole Console;
        public readonly IDebugger Debugger;
        public readonly PsControlWrapper Editor;
        /// <summary>
        /// Strings such as "Write:out" or "Suspended:2", in the order the debugger raised them;
        /// access goes through a lock on the list itself.
        /// </summary>
        public readonly List<string> Events = new List<string>();
        private readonly CompositionContainer _container;
        private readonly Form _form = new Form();

        public AddOn(string config = null)
        {
            Directory.CreateDirectory(Folder);
            // Must precede writing the config and composing, so that every settings path resolves
            // inside this instance's folder.
            ProductFolder.UserDataFolder = Folder;
            if (config != null) File.WriteAllText(ConfigPath, config);
            // The loaded flag is static, so it would otherwise carry over from an earlier AddOn in
            // the same process; setting it to false before composition makes this folder's config
            // the one that is read.
            typeof(ConfigLoader).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // The catalog holds the add-on assembly plus TestHost, which is enough for IConsole,
            // IDebugger and IScriptEditor to resolve.
            _container = new CompositionContainer(new AggregateCatalog(new AssemblyCatalog(typeof(PsControlWrapper).Assembly), new TypeCatalog(typeof(TestHost))));
            Console = _container.GetExportedValue<IConsole>();
            Debugger = _container.GetExportedValue<IDebugger>();
            // The cast to the concrete wrapper gives tests its editor control and file members.
            Editor = (PsControlWrapper)_container.GetExportedValue<IScriptEditor>();
            _form.Controls.Add(Editor.EditorControl);
            Console.Control.Dock = DockStyle.Bottom;
            _form.Controls.Add(Console.Control);
            // Showing the form gives the controls their handles before any run or key press.
            _form.Show();
            Debugger.ScriptStarted += (s, e) => Record("Started");
            Debugger.ScriptCompleted += (s, e) => Record("Completed");
            Debugger.ScriptFailed += (s, e) => Record("Failed:" + e.Value.Message);
            Debugger.ScriptSuspended += (s, e) => Record("Suspended:" + e.Value.Line);
            Debugger.ScriptResumed += (s, e) => Record("Resumed");
            // Records whether the editor being activated is this add-on's own editor, followed by
            // the event's second value.
            Debugger.ActivateEditor += (s, e) => Record("Activate:" + (e.Value1 == Editor) + "," + e.Value2);
            Debugger.Write += (s, e) => Record("Write:" + e.Value);
            Debugger.WriteWarning += (s, e) => Record("Warning:" + e.Value);
            Debugger.WriteError += (s, e) => Record("Error:" + e.Value);
            Debugger.WriteVerbose += (s, e) => Record("Verbose:" + e.Value);
            Debugger.WriteDebug += (s, e) => Record("Debug:" + e.Value);
            Debugger.WriteProgress += (s, e) => Record("Progress:" + e.Value.Activity + "/" + e.Value.StatusDescription);
        }

        public string ConfigPath { get { return Path.Combine(Folder, ProductFolder.SpecialFile.EditorConfig); } }
        public IDebuggerManager Manager { get { return (IDebuggerManager)Debugger.InternalDebugger; } }
        /// <summary>
        /// Single throws unless the console holds exactly one RichTextBox, so a layout change fails
        /// loudly.
        /// </summary>
        public string Output { get { return All(Console.Control).OfType<RichTextBox>().Single().Text; } }

        private void Record(string e)
        {
            lock (Events) Events.Add(e);
        }

        /// <summary>Writes the script to a file and opens it in the editor, which becomes current.</summary>
        public string Open(string script)
        {
            // The file name is fixed, so a second Open overwrites the first script and reloads it.
            string path = Path.Combine(Folder, "script.ps1");
            File.WriteAllText(path, script);
            Editor.LoadFile(path);
            Debugger.CurrentEditor = Editor;
            return path;
        }

        /// <summary>Starts a run, calls during once it has started, and waits until it has ended.</summary>
        public string[] Run(Action start, Action during = null)
        {
            // Clearing under the lock means the returned array holds only this run's events.
            lock (Events) Events.Clear();
            bool done = false;
            EventHandler completed = (s, e) => done = true;
            // Subscribing before start means a run that finishes at once still sets done.
            Manager.ScriptCompleted += completed;
            start();
            if (during != null)
            {
                // during runs only after the Started event, so Break or Stop acts on a live run.
                Pump(() => Events.Contains("Started"));
                during();
            }
            Pump(() => done);
            Manager.ScriptCompleted -= completed;
            lock (Events) return Events.ToArray();
        }

        /// <summary>
        /// Polls every 5 ms for up to 15 seconds, pumping window messages in between so the form
        /// stays responsive while the test thread waits; the assert fails the test on timeout.
        /// </summary>
        public static void Pump(Func<bool> until)
        {
            for (var end = DateTime.Now.AddSeconds(15); !until(); Thread.Sleep(5))
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
            }
        }

        /// <summary>Answers the next dialog as a user would.</summary>
        public static IDisposable Answer(Action<Form> answer)
        {
            // A Windows Forms timer ticks on the UI thread only while messages are pumped, by Pump
            // or by a dialog's modal loop.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // Looks only for a visible OkCancelForm; the timer is disposed before answering,
                // so each Answer handles at most one dialog.
                var form = Application.OpenForms.OfType<OkCancelForm>().FirstOrDefault(f => f.Visible);
                if (form == null) return;
                timer.Dispose();
                answer(form);
            };
            timer.Start();
            // Returning the timer lets a using block stop it even if no dialog ever appeared.
            return timer;
        }

        public static void Press(Control control, Keys keys)
        {
            // Calls the protected OnKeyDown directly, so the control handles the keys without
            // needing focus; only KeyDown is raised.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { new KeyEventArgs(keys) });
        }

        public static IEnumerable<Control> All(Control control)
        {
            // Depth first, each child followed by its descendants; the control itself is not
            // included.
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        public void Dispose()
        {
            // The folder is deleted last, after the form and container that may hold files in it
            // are gone.
            _form.Dispose();
            _container.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
