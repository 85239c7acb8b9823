using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ActiproSoftware.SyntaxEditor;
using PowerGui.AddOn.Interfaces;
using Quest.PowerGUI.ScriptEditor;
using Quest.PowerGUI.ScriptEditor.Shared;

namespace PowerGui.AddOn.Impl
{
    [Export(typeof (IScriptEditor))]
    public class PsControlWrapper : PSSyntaxEditorControl, IScriptEditor
    {
        private readonly IPowerGui _powerGui;
        private IEditorFontAndColors _fontsAndColors;

        [ImportingConstructor]
        public PsControlWrapper(IPowerGui powerGui, IDebugger debug)
        {
            _powerGui = powerGui;
            Id = Guid.NewGuid();
            AutoCheckSyntax = true;
            Dock = DockStyle.Fill;
            // A fresh Document is assigned before line modification marking is enabled on it and
            // before Initialize loads the language into it.
            Document = new Document();
            ReadOnly = false;
            Script = null;
            BracketHighlightingVisible = true;
            Document.LineModificationMarkingEnabled = true;
            IndicatorMarginBreakPointsOnClick = true;
            WordWrapping = false;

            Font = EditorSettings.Instance.Font;
            LineNumbering = EditorSettings.Instance.ViewLineNumbers;
            _fontsAndColors = new EditorFontsAndColors(this);

            GotFocus += PsControlWrapper_GotFocus;

            var debugger = debug as PowerShellDebugger;


            // These handlers forward breakpoint toggles and indicator add, remove and resize
            // events to the debugger's inner Debugger, passing the editor or sender along.
            ToggleBreakpoint += (s, e) => debugger.Debugger.PSSyntaxEditorControl_ToggleBreakpoint(e.Editor, e.Offset, e.SimpleAlgorithm);
            DocumentIndicatorRemoved += (s, e) => debugger.Debugger.PSSyntaxEditorControl_DocumentIndicatorRemoved(s, e.Indicator);
            DocumentIndicatorResized += (s, e) => debugger.Debugger.PSSyntaxEditorControl_DocumentIndicatorResized(s, e.Indicator);
            DocumentIndicatorAdded += (s, e) => debugger.Debugger.PSSyntaxEditorControl_DocumentIndicatorAdded(s, e.Indicator);

            // Runs last so the syntax language is applied to the Document created above.
            Initialize();
        }

        /// <summary>
        /// Declared with new, so it hides the base method, and a call through a base-typed
        /// reference skips the syntax file load.
        /// </summary>
        public new void Initialize()
        {
            base.Initialize();
            string syntaxFileName = Path.Combine(_powerGui.InstallPath, "PowerShellSyntax.xml");
            Document.LoadLanguageFromXml(syntaxFileName, 0);
        }

        public void ShowSnippetSelector()
        {
            if (!ReadOnly)
            {
                string currentWord = this.Document.GetWordText(Caret.Offset);
                // The snippet folder is rebuilt from the install path on every call, so the popup
                // reflects the folder's current contents.
                CodeSnippetFolder snippetFolder = new CodeSnippetFolder("Root", Path.Combine(_powerGui.InstallPath, @"snippets"));
                IntelliPrompt.CodeSnippets.ShowInsertSnippetPopup(Caret.Offset, "Insert snippet", snippetFolder, CodeSnippetTypes.Expansion);
            }
        }


        protected override void OnKeyDown(KeyEventArgs e)
        {
            //watch for keydown
            if (e.Control && !e.Alt && e.KeyCode == Keys.I)
            {
                ShowSnippetSelector();
            }
            else
                base.OnKeyDown(e);
        }

        private void PsControlWrapper_GotFocus(object sender, EventArgs e)
        {
            // With several editors, the last one focused is the debugger's current editor.
            _powerGui.Debugger.CurrentEditor = this;
        }

        public Guid Id { get; private set; }

        public string FileName { get { return Document.Filename; } }
        public Encoding DocumentEncoding { get; set; }

        public new void LoadFile(string filename)
        {
            // The base loader returns the file's encoding, which both SaveFile overloads reuse.
            DocumentEncoding = base.LoadFile(filename);
        }

        public new void SaveFile()
        {
            base.SaveFile(DocumentEncoding, true);
        }

        public void SaveFile(string filename)
        {
            base.SaveFile(filename, DocumentEncoding);
        }

        public Control EditorControl { get { return this; } }

        public void ShowPrintDialog()
        {
            Print();
        }

        public void ShowPageSetupForm()
        {
            ShowPageSetupForm(this);
        }


        public IEditorFontAndColors FontAndColors { get { return _fontsAndColors; } }
    }
}
