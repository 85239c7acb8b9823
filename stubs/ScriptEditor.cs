// Stand-in for the host script editor's PowerShell editor control and editor settings
// (Quest.PowerGUI.ScriptEditor.*), which cannot be had here. The control is the editor-control
// stand-in plus F9 breakpoints and encoding-keeping file load and save.
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ActiproSoftware.SyntaxEditor;
using Quest.PowerGUI.Engine.Shell;
using Quest.PowerGUI.ScriptEditor.Shared.Debugger;

namespace Quest.PowerGUI.ScriptEditor
{
    /// <summary>The editor font and line numbering from the user's config file.</summary>
    public class EditorSettings
    {
        private static readonly EditorSettings _instance = new EditorSettings();

        private EditorSettings()
        {
            Font = new Font(FontFamily.GenericMonospace, 10f);
            ViewLineNumbers = true;
        }

        public static EditorSettings Instance { get { return _instance; } }

        public Font Font { get; private set; }
        public bool ViewLineNumbers { get; private set; }

        public void Load(SettingsManager settings)
        {
            var editor = settings.Part("Editor");
            Font = new Font((string)editor.Attribute("FontName") ?? FontFamily.GenericMonospace.Name, (float?)editor.Attribute("FontSize") ?? 10f);
            ViewLineNumbers = (bool?)editor.Attribute("LineNumbers") ?? true;
        }
    }
}

namespace Quest.PowerGUI.ScriptEditor.Shared
{
    public class TypedEventArgs<T> : EventArgs
    {
        public TypedEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }

    /// <summary>A position in a document: line and column from 1, offset from 0.</summary>
    public class SEPosition
    {
        public SEPosition(Document document, int line, int column, int offset)
        {
            Document = document;
            Line = line;
            Column = column;
            Offset = offset;
        }

        public Document Document { get; private set; }
        public int Line { get; private set; }
        public int Column { get; private set; }
        public int Offset { get; private set; }
    }

    public class ToggleBreakpointEventArgs : EventArgs
    {
        public ToggleBreakpointEventArgs(PSSyntaxEditorControl editor, int offset, bool simpleAlgorithm)
        {
            Editor = editor;
            Offset = offset;
            SimpleAlgorithm = simpleAlgorithm;
        }

        public PSSyntaxEditorControl Editor { get; private set; }
        public int Offset { get; private set; }
        public bool SimpleAlgorithm { get; private set; }
    }

    public class PSSyntaxEditorControl : SyntaxEditor
    {
        public event EventHandler<ToggleBreakpointEventArgs> ToggleBreakpoint;

        public bool AutoCheckSyntax { get; set; }
        public string Script { get; set; }
        public string Filename { get { return Document.Filename; } }

        /// <summary>Plain: the stand-in has nothing to set up before the language is loaded.</summary>
        public void Initialize()
        {
        }

        /// <summary>Plain: the stand-in offers no completion.</summary>
        public static void InitializeProviderISense(IShellPart shell, IDebuggerManager debugger)
        {
        }

        /// <summary>F9 toggles a breakpoint at the caret's line.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F9 && ToggleBreakpoint != null)
                ToggleBreakpoint(this, new ToggleBreakpointEventArgs(this, Caret.Offset, true));
            base.OnKeyDown(e);
        }

        /// <summary>Shows the file's text and returns its encoding, told by its byte order mark.</summary>
        public Encoding LoadFile(string filename)
        {
            using (var reader = new StreamReader(filename, new UTF8Encoding(false), true))
            {
                Document.Text = reader.ReadToEnd();
                Document.Filename = filename;
                return reader.CurrentEncoding;
            }
        }

        public void SaveFile(Encoding encoding, bool keepFilename)
        {
            SaveFile(Filename, encoding);
        }

        public void SaveFile(string filename, Encoding encoding)
        {
            File.WriteAllText(filename, Document.Text, encoding);
        }
    }
}
