/*
 * Composes the add-on with MEF and opens a window with a script editor above a console, so the
 * add-on can be run outside its usual host. Host is exported as IPowerGui, and the container fills
 * its Debugger. Main takes the console, debugger and editor from the container, and loads the
 * script named by the first argument. It copies each kind of debugger output to standard output.
 * It then builds a File menu and a Script menu whose items call the editor and the debugger.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using PowerGui.AddOn.Impl;
using PowerGui.AddOn.Interfaces;

namespace ExampleHost
{
    /// <summary>
    /// The host's part that the add-on imports: its install folder and the debugger.
    /// </summary>
    [Export(typeof(IPowerGui))]
    public class Host : IPowerGui
    {
        /// <summary>
        /// Takes the folder of the assembly that defines PsControlWrapper, so the path follows the
        /// add-on's assembly and not the one Host is compiled into.
        /// </summary>
        public string InstallPath { get { return Path.GetDirectoryName(typeof(PsControlWrapper).Assembly.Location); } }

        /// <summary>
        /// MEF fills this when Host is composed, and it needs exactly one part that exports
        /// IDebugger; otherwise composition fails.
        /// </summary>
        [Import]
        public IDebugger Debugger { get; set; }
    }

    /// <summary>
    /// A short host: composes the add-on, shows an editor with the script named on the command
    /// line above the console, and offers the add-on's commands. The debugger's events go to
    /// standard output.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WinForms controls and the common dialogs, such as print and page setup, need a
        /// single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Both assemblies are scanned for exports: the add-on's parts, and Host, which
            // supplies the IPowerGui export.
            var catalog = new AggregateCatalog(new AssemblyCatalog(typeof(PsControlWrapper).Assembly), new AssemblyCatalog(typeof(Host).Assembly));
            var container = new CompositionContainer(catalog);
            // GetExportedValue throws unless exactly one part exports the requested type, and it
            // creates the part on first request, composing its imports then.
            var console = container.GetExportedValue<IConsole>();
            var debugger = container.GetExportedValue<IDebugger>();
            var editor = container.GetExportedValue<IScriptEditor>();
            // Only the first argument is used; a relative path is resolved against the current
            // directory before it is loaded.
            if (args.Length > 0)
                editor.LoadFile(Path.GetFullPath(args[0]));
            debugger.CurrentEditor = editor;

            // Each kind of output gets its own prefix on standard output, so the stream shows
            // which event produced a line; plain Write has none.
            debugger.Write += (s, e) => Console.WriteLine(e.Value);
            debugger.WriteWarning += (s, e) => Console.WriteLine("WARNING: " + e.Value);
            debugger.WriteError += (s, e) => Console.WriteLine("ERROR: " + e.Value);
            debugger.WriteVerbose += (s, e) => Console.WriteLine("VERBOSE: " + e.Value);
            debugger.WriteDebug += (s, e) => Console.WriteLine("DEBUG: " + e.Value);
            // Only the activity and status text of a progress record are printed.
            debugger.WriteProgress += (s, e) => Console.WriteLine("PROGRESS: {0} {1}", e.Value.Activity, e.Value.StatusDescription);
            debugger.ScriptFailed += (s, e) => Console.WriteLine("FAILED: {0} line {1}, offset {2}: {3}", e.Value.ScriptFileName, e.Value.LineNumber, e.Value.OffsetInLine, e.Value.Message);
            debugger.ScriptSuspended += (s, e) => Console.WriteLine("SUSPENDED: {0} line {1}, column {2}", e.Value.FileName, e.Value.Line, e.Value.Column);

            // Horizontal places Panel1 above Panel2, so the editor sits on top, and
            // SplitterDistance is the height of the editor's panel in pixels.
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 300 };
            split.Panel1.Controls.Add(editor.EditorControl);
            console.Control.Dock = DockStyle.Fill;
            split.Panel2.Controls.Add(console.Control);

            // A run waits for the one before it, so runs are started off the window's thread.
            var commands = new ToolStripMenuItem("&Script");
            // Break and Stop are called directly on the window's thread; only the two run commands
            // are queued to the pool.
            commands.DropDownItems.Add(Command("&Run", Keys.F5, () => ThreadPool.QueueUserWorkItem(_ => debugger.Execute())));
            commands.DropDownItems.Add(Command("Run &without debugging", Keys.Control | Keys.F5, () => ThreadPool.QueueUserWorkItem(_ => debugger.ExecuteNoDebug())));
            commands.DropDownItems.Add(Command("&Break", Keys.Control | Keys.B, debugger.Break));
            commands.DropDownItems.Add(Command("S&top", Keys.Shift | Keys.F5, debugger.Stop));
            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add(Command("&Save", Keys.Control | Keys.S, editor.SaveFile));
            file.DropDownItems.Add(Command("&Print...", Keys.Control | Keys.P, editor.ShowPrintDialog));
            file.DropDownItems.Add(Command("Page set&up...", Keys.None, editor.ShowPageSetupForm));
            var menu = new MenuStrip();
            menu.Items.AddRange(new ToolStripItem[] { file, commands });

            // The title is set once here: it shows the file loaded from the command line, or
            // "untitled" when FileName is null, and later saves do not change it.
            var form = new Form { Text = "Script editor - " + (editor.FileName ?? "untitled"), ClientSize = new Size(900, 640), MainMenuStrip = menu };
            // WinForms docks the last added control first, so the menu strip claims the top edge
            // and the filled split container takes what is left; reversing these adds would put
            // the split under the menu.
            form.Controls.Add(split);
            form.Controls.Add(menu);
            // Blocks until the form is closed, pumping messages on this thread; the debugger's
            // pool-thread runs live only as long as the process does.
            Application.Run(form);
        }

        private static ToolStripMenuItem Command(string text, Keys keys, Action action)
        {
            // Wraps an action as a click handler; Keys.None leaves the item without a shortcut.
            return new ToolStripMenuItem(text, null, (s, e) => action()) { ShortcutKeys = keys };
        }
    }
}
