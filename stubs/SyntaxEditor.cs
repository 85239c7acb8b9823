// Stand-in for the third-party editor control (ActiproSoftware.*), which cannot be had here: a
// plain WinForms text box with a margin for line numbers and breakpoints, a document, a language
// of named highlighting styles read from XML, a caret, a snippet popup and printing. It shows and
// edits text; it does not colour it. There is no printer here: the print preview draws the pages.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using ActiproSoftware.ComponentModel;
using ActiproSoftware.Drawing;
using StandIns;

namespace ActiproSoftware.ComponentModel
{
    public enum DefaultableBoolean { Default, True, False }
}

namespace ActiproSoftware.Drawing
{
    public class SolidColorBackgroundFill
    {
        public SolidColorBackgroundFill(Color color)
        {
            Color = color;
        }

        public Color Color { get; private set; }
    }
}

namespace ActiproSoftware.SyntaxEditor
{
    public class SyntaxEditorRenderer
    {
    }

    /// <summary>
    /// None of these fills is read anywhere in this stub, so setting a renderer or its fills
    /// changes nothing on screen; the real renderer paints the text area, the margins, the scroll
    /// bar block and the splitter with them.
    /// </summary>
    public class VisualStudio2005SyntaxEditorRenderer : SyntaxEditorRenderer
    {
        public SolidColorBackgroundFill TextAreaBackgroundFill { get; set; }
        public SolidColorBackgroundFill LineNumberMarginBackgroundFill { get; set; }
        public SolidColorBackgroundFill ScrollBarBlockBackgroundFill { get; set; }
        public SolidColorBackgroundFill UserMarginBackgroundFill { get; set; }
        public SolidColorBackgroundFill WordWrapMarginBackgroundFill { get; set; }
        public SolidColorBackgroundFill SplitterBackgroundFill { get; set; }
        public SolidColorBackgroundFill SelectionMarginBackgroundFill { get; set; }
        public SolidColorBackgroundFill IndicatorMarginBackgroundFill { get; set; }
    }

    public class HighlightingStyle
    {
        public string Key { get; set; }
        public Color ForeColor { get; set; }
        public Color BackColor { get; set; }
        public DefaultableBoolean Bold { get; set; }
        public DefaultableBoolean Italic { get; set; }
    }

    public class HighlightingStyleCollection : List<HighlightingStyle>
    {
        public int IndexOf(string key)
        {
            return FindIndex(s => s.Key == key);
        }
    }

    public class SyntaxLanguage
    {
        public SyntaxLanguage()
        {
            HighlightingStyles = new HighlightingStyleCollection();
        }

        public string Key { get; set; }
        public HighlightingStyleCollection HighlightingStyles { get; private set; }
    }

    /// <summary>A breakpoint mark on one line (1-based) of a document.</summary>
    public class Indicator
    {
        public Indicator(Document document, int line)
        {
            Document = document;
            Line = line;
        }

        public Document Document { get; private set; }
        /// <summary>
        /// The line is fixed when the indicator is made and stays the same when lines are inserted
        /// or removed above it. The real line indicators instead follow their text as it is edited.
        /// </summary>
        public int Line { get; private set; }
    }

    public class IndicatorEventArgs : EventArgs
    {
        public IndicatorEventArgs(Indicator indicator)
        {
            Indicator = indicator;
        }

        public Indicator Indicator { get; private set; }
    }

    public class Document
    {
        private string _text = "";

        public Document()
        {
            Language = new SyntaxLanguage();
            Indicators = new List<Indicator>();
        }

        public event EventHandler TextChanged;
        public event EventHandler<IndicatorEventArgs> IndicatorAdded;
        public event EventHandler<IndicatorEventArgs> IndicatorRemoved;

        public string Filename { get; set; }
        /// <summary>
        /// This is only stored in this stub, so no changed-line marks are ever drawn. When it is
        /// on, the real document marks the lines that were edited in the margin.
        /// </summary>
        public bool LineModificationMarkingEnabled { get; set; }
        public SyntaxLanguage Language { get; private set; }
        public List<Indicator> Indicators { get; private set; }

        public string Text
        {
            get { return _text; }
            set
            {
                if (_text == (value ?? "")) return;
                _text = value ?? "";
                if (TextChanged != null) TextChanged(this, EventArgs.Empty);
            }
        }

        public int LineFromOffset(int offset)
        {
            return _text.Take(Math.Min(offset, _text.Length)).Count(c => c == '\n') + 1;
        }

        public int LineStartOffset(int line)
        {
            int offset = 0;
            for (int i = 1; i < line && offset >= 0; i++)
                offset = _text.IndexOf('\n', offset) + 1;
            return Math.Max(offset, 0);
        }

        public string GetWordText(int offset)
        {
            int start = Math.Min(offset, _text.Length), end = start;
            while (start > 0 && IsWordChar(_text[start - 1])) start--;
            while (end < _text.Length && IsWordChar(_text[end])) end++;
            return _text.Substring(start, end - start);
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '$';
        }

        /// <summary>
        /// Reads the highlighting styles of a plain XML language definition:
        /// &lt;Style Key="..." ForeColor="..." BackColor="..." Bold="True" Italic="False"/&gt;.
        /// </summary>
        public void LoadLanguageFromXml(string path, int encryptionKey)
        {
            // In this stub encryptionKey is ignored, so the file must be plain XML; the real
            // method uses the key to read an encrypted definition. Only the Style elements are
            // read here, so no lexical states or patterns are built and no text is ever split into
            // tokens to be coloured.
            var root = XDocument.Load(path).Root;
            var language = new SyntaxLanguage { Key = (string)root.Attribute("Key") };
            foreach (var style in root.Descendants("Style"))
            {
                language.HighlightingStyles.Add(new HighlightingStyle
                {
                    Key = (string)style.Attribute("Key"),
                    ForeColor = ReadColor(style.Attribute("ForeColor")),
                    BackColor = ReadColor(style.Attribute("BackColor")),
                    Bold = ReadBoolean(style.Attribute("Bold")),
                    Italic = ReadBoolean(style.Attribute("Italic"))
                });
            }
            Language = language;
        }

        private static Color ReadColor(XAttribute value)
        {
            return value == null ? Color.Empty : ColorTranslator.FromHtml(value.Value);
        }

        private static DefaultableBoolean ReadBoolean(XAttribute value)
        {
            return value == null ? DefaultableBoolean.Default : (DefaultableBoolean)Enum.Parse(typeof(DefaultableBoolean), value.Value, true);
        }

        public void AddIndicator(Indicator indicator)
        {
            Indicators.Add(indicator);
            if (IndicatorAdded != null) IndicatorAdded(this, new IndicatorEventArgs(indicator));
        }

        public void RemoveIndicator(Indicator indicator)
        {
            Indicators.Remove(indicator);
            if (IndicatorRemoved != null) IndicatorRemoved(this, new IndicatorEventArgs(indicator));
        }
    }

    public class Caret
    {
        private readonly TextBox _text;

        internal Caret(TextBox text)
        {
            _text = text;
        }

        public int Offset
        {
            get { return _text.SelectionStart; }
            set { _text.SelectionStart = value; }
        }
    }

    public enum CodeSnippetTypes { Expansion }

    /// <summary>A folder whose files are the snippets: the file name is the title, the text the code.</summary>
    public class CodeSnippetFolder
    {
        public CodeSnippetFolder(string name, string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class IntelliPrompt
    {
        internal IntelliPrompt(SyntaxEditor editor)
        {
            CodeSnippets = new CodeSnippetPrompt(editor);
        }

        public CodeSnippetPrompt CodeSnippets { get; private set; }
    }

    public class CodeSnippetPrompt
    {
        private readonly SyntaxEditor _editor;

        internal CodeSnippetPrompt(SyntaxEditor editor)
        {
            _editor = editor;
        }

        /// <summary>Lists the folder's snippets; the chosen one is inserted at the offset.</summary>
        public void ShowInsertSnippetPopup(int offset, string title, CodeSnippetFolder folder, CodeSnippetTypes types)
        {
            // In this stub the types argument is ignored, and each file in the folder counts as
            // one snippet whatever its extension. Its whole text goes in as it stands. The real
            // prompt reads snippet definitions and inserts them with fields that the user can tab
            // through and fill in.
            string[] files = Directory.Exists(folder.Path) ? Directory.GetFiles(folder.Path).OrderBy(f => f).ToArray() : new string[0];
            using (var popup = new SnippetPopup(title, files.Select(Path.GetFileNameWithoutExtension).ToArray()))
            {
                int chosen = popup.ShowDialog(_editor) == DialogResult.OK ? popup.List.SelectedIndex : -1;
                if (chosen >= 0)
                    _editor.Document.Text = _editor.Document.Text.Insert(offset, File.ReadAllText(files[chosen]));
            }
        }

        private class SnippetPopup : OkCancelForm
        {
            public readonly ListBox List;

            public SnippetPopup(string title, string[] names) : base(title, null)
            {
                List = AddList(names, 0);
            }
        }
    }

    /// <summary>
    /// Unlike the real control, which draws its own text from its document, this one keeps the text
    /// twice: once in a WinForms TextBox and once in the Document. The TextBox handler and
    /// DocumentTextChanged copy it each way. Each copy is skipped when the two texts already match,
    /// which keeps the handlers from calling each other without end.
    /// </summary>
    public class SyntaxEditor : UserControl
    {
        private readonly TextBox _text = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, AcceptsTab = true, HideSelection = false, WordWrap = false };
        private readonly Panel _margin = new Panel { Dock = DockStyle.Left, Width = 16, BackColor = Color.WhiteSmoke };
        private readonly SyntaxEditorRenderer _defaultRenderer = new VisualStudio2005SyntaxEditorRenderer();
        private Document _document;
        private bool _lineNumbering;
        private int _printMargin = 100;
        private bool _landscape;

        public SyntaxEditor()
        {
            Controls.Add(_text);
            Controls.Add(_margin);
            Caret = new Caret(_text);
            IntelliPrompt = new IntelliPrompt(this);
            Document = new Document();
            _text.TextChanged += (s, e) => { _document.Text = _text.Text; _margin.Invalidate(); };
            _text.KeyDown += (s, e) => OnKeyDown(e);
            _text.GotFocus += (s, e) => OnGotFocus(e);
            _margin.Paint += PaintMargin;
        }

        public event EventHandler<IndicatorEventArgs> DocumentIndicatorAdded;
        public event EventHandler<IndicatorEventArgs> DocumentIndicatorRemoved;
        /// <summary>
        /// This event is never raised in this stub, because its indicators cover a whole line and
        /// have no span to resize. The real control raises it when an indicator's range changes
        /// through editing.
        /// </summary>
        public event EventHandler<IndicatorEventArgs> DocumentIndicatorResized;

        public Caret Caret { get; private set; }
        public IntelliPrompt IntelliPrompt { get; private set; }
        /// <summary>
        /// This is only stored in this stub, so brackets are never highlighted. When it is true,
        /// the real control highlights the matching bracket pair next to the caret.
        /// </summary>
        public bool BracketHighlightingVisible { get; set; }
        public bool IndicatorMarginBreakPointsOnClick { get; set; }
        public SyntaxEditorRenderer Renderer { get; set; }
        public SyntaxEditorRenderer RendererResolved { get { return Renderer ?? _defaultRenderer; } }
        public SyntaxLanguage Language { get { return _document.Language; } }

        public bool ReadOnly
        {
            get { return _text.ReadOnly; }
            set { _text.ReadOnly = value; }
        }

        public bool WordWrapping
        {
            get { return _text.WordWrap; }
            set { _text.WordWrap = value; }
        }

        /// <summary>Shows or hides the line numbers in the margin.</summary>
        public bool LineNumbering
        {
            get { return _lineNumbering; }
            set
            {
                _lineNumbering = value;
                _margin.Width = value ? 48 : 16;
                _margin.Invalidate();
            }
        }

        public Document Document
        {
            get { return _document; }
            set
            {
                if (_document != null)
                {
                    _document.TextChanged -= DocumentTextChanged;
                    _document.IndicatorAdded -= DocumentIndicatorChanged;
                    _document.IndicatorRemoved -= DocumentIndicatorChanged;
                }
                _document = value;
                _document.TextChanged += DocumentTextChanged;
                _document.IndicatorAdded += DocumentIndicatorChanged;
                _document.IndicatorRemoved += DocumentIndicatorChanged;
                DocumentTextChanged(_document, EventArgs.Empty);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _text.ScrollBars = Height > 3 * Font.Height ? ScrollBars.Both : ScrollBars.None;
        }

        private void DocumentTextChanged(object sender, EventArgs e)
        {
            if (_text.Text != _document.Text)
                _text.Text = _document.Text;
        }

        private void DocumentIndicatorChanged(object sender, IndicatorEventArgs e)
        {
            var handler = _document.Indicators.Contains(e.Indicator) ? DocumentIndicatorAdded : DocumentIndicatorRemoved;
            if (handler != null) handler(this, e);
            _margin.Invalidate();
        }

        private void PaintMargin(object sender, PaintEventArgs e)
        {
            int lines = _document.LineFromOffset(_document.Text.Length);
            for (int line = 1; line <= lines; line++)
            {
                int y = _text.GetPositionFromCharIndex(_document.LineStartOffset(line)).Y;
                if (y < 0 || y > _margin.Height) continue;
                if (_document.Indicators.Any(i => i.Line == line))
                    e.Graphics.FillEllipse(Brushes.Firebrick, 3, y + 2, 10, 10);
                if (_lineNumbering)
                    TextRenderer.DrawText(e.Graphics, line.ToString(), Font, new Point(16, y), Color.Teal);
            }
        }

        /// <summary>
        /// Shows the text's pages as they would print on letter paper, at 100 dots an inch. There is
        /// no printer here, so the pages are drawn by the stand-in and not sent anywhere.
        /// </summary>
        public void Print()
        {
            string[] lines = _document.Text.Replace("\r", "").Split('\n');
            var size = _landscape ? new Size(1100, 850) : new Size(850, 1100);
            using (var preview = new Form { Text = "Print preview - " + (_document.Filename ?? "Script"), ClientSize = new Size(480, 600), StartPosition = FormStartPosition.CenterParent })
            {
                var pages = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.Gray };
                for (int next = 0; next < lines.Length;)
                {
                    var page = new Bitmap(size.Width, size.Height);
                    using (var graphics = Graphics.FromImage(page))
                    {
                        graphics.Clear(Color.White);
                        float y = _printMargin, height = Font.GetHeight(graphics);
                        for (bool first = true; next < lines.Length && (first || y + height <= size.Height - _printMargin); first = false, next++, y += height)
                            graphics.DrawString(lines[next], Font, Brushes.Black, _printMargin, y);
                    }
                    pages.Controls.Add(new PictureBox { Image = page, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(size.Width * 2 / 5, size.Height * 2 / 5) });
                }
                preview.Controls.Add(pages);
                preview.ShowDialog(this);
            }
        }

        public void ShowPageSetupForm(IWin32Window owner)
        {
            using (var setup = new PageSetupForm(_printMargin, _landscape))
            {
                int margin;
                if (setup.ShowDialog(owner) != DialogResult.OK) return;
                _printMargin = int.TryParse(setup.Margin.Text, out margin) && margin >= 0 ? margin : _printMargin;
                _landscape = setup.Landscape.Checked;
            }
        }

        private class PageSetupForm : OkCancelForm
        {
            public readonly TextBox Margin;
            public readonly CheckBox Landscape;

            public PageSetupForm(int margin, bool landscape) : base("Page setup", "Letter paper, 8.5 by 11 inches")
            {
                Margin = AddField("Margins (hundredths of an inch)", margin.ToString());
                Landscape = new CheckBox { Text = "Landscape", Checked = landscape, AutoSize = true };
                Body.Controls.Add(Landscape);
            }
        }
    }
}
