/*
 * Checks the script editor: file encodings kept on save, font and colour settings mapped to
 * highlighting styles and renderers, snippet insertion with Ctrl+I, and focus making the editor
 * current for the debugger.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ActiproSoftware.ComponentModel;
using ActiproSoftware.SyntaxEditor;
using PowerGui.AddOn.Interfaces;
using Xunit;

namespace Tests
{
    public class EditorTests
    {
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void OpenAndSaveKeepTheFilesEncoding(int which)
        {
            // UTF-8 with a BOM, UTF-16 little endian with a BOM, and UTF-8 without a BOM; for the
            // last the preamble is empty.
            var encoding = new Encoding[] { new UTF8Encoding(true), Encoding.Unicode, new UTF8Encoding(false) }[which];
            using (var addOn = new AddOn())
            {
                string path = Path.Combine(addOn.Folder, "a.ps1"), other = Path.Combine(addOn.Folder, "b.ps1");
                // The é is non-ASCII, so the three encodings give different bytes.
                File.WriteAllText(path, "Write-Output 'é'", encoding);
                addOn.Editor.LoadFile(path);
                addOn.Editor.Document.Text += "\nWrite-Output two";
                addOn.Editor.SaveFile();
                // Saving to another path writes a copy: FileName stays the original path.
                addOn.Editor.SaveFile(other);

                var expected = encoding.GetPreamble().Concat(encoding.GetBytes("Write-Output 'é'\nWrite-Output two"));
                Assert.Equal(expected, File.ReadAllBytes(path));
                Assert.Equal(expected, File.ReadAllBytes(other));
                Assert.Equal(path, addOn.Editor.FileName);
            }
        }

        [Fact]
        public void FontAndColorsWriteAndReadTheNamedStyles()
        {
            using (var addOn = new AddOn())
            {
                var colors = addOn.Editor.FontAndColors;
                // Every SyntaxColors property of the interface must return a value.
                foreach (var property in typeof(IEditorFontAndColors).GetProperties().Where(p => p.PropertyType == typeof(SyntaxColors)))
                    Assert.NotNull(property.GetValue(colors));
                Assert.True(colors.ReservedKeyWord.Bold);

                colors.Comment = new SyntaxColors(Color.Red, Color.Yellow, true, false);
                var styles = addOn.Editor.Language.HighlightingStyles;
                // Setting Comment must reach the language's style named "CommentDefaultStyle".
                var style = styles[styles.IndexOf("CommentDefaultStyle")];
                Assert.Equal(new object[] { Color.Red, Color.Yellow, DefaultableBoolean.True, DefaultableBoolean.False }, new object[] { style.ForeColor, style.BackColor, style.Bold, style.Italic });
                Assert.Equal(Color.Yellow, colors.Comment.BackgroundColor);

                colors.Default = new SyntaxColors(Color.White, Color.Navy, false, false);
                // The Default background sets the text area fill of the Visual Studio 2005
                // renderer.
                Assert.Equal(Color.Navy, ((VisualStudio2005SyntaxEditorRenderer)addOn.Editor.RendererResolved).TextAreaBackgroundFill.Color);
                // With a plain renderer in place, setting Default must still work and read back.
                addOn.Editor.Renderer = new SyntaxEditorRenderer();
                colors.Default = new SyntaxColors(Color.Black, Color.Ivory, false, false);
                Assert.Equal(Color.Ivory, colors.Default.BackgroundColor);
            }
        }

        [Fact]
        public void CtrlIInsertsTheChosenSnippetAtTheCaretUnlessReadOnly()
        {
            using (var addOn = new AddOn())
            {
                addOn.Open("ab");
                addOn.Editor.Caret.Offset = 1;
                // The dialog is accepted with its default choice, which is expected to be the
                // foreach snippet, inserted between "a" and "b".
                using (AddOn.Answer(f => f.AcceptButton.PerformClick()))
                    AddOn.Press(addOn.Editor, Keys.Control | Keys.I);
                string snippet = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "snippets", "foreach.ps1"));
                Assert.Equal("a" + snippet + "b", addOn.Editor.Document.Text);

                // A read-only editor must not open the snippet dialog at all.
                addOn.Editor.ReadOnly = true;
                bool shown = false;
                using (AddOn.Answer(f => { shown = true; f.CancelButton.PerformClick(); }))
                    AddOn.Press(addOn.Editor, Keys.Control | Keys.I);
                Assert.False(shown);
            }
        }

        [Fact]
        public void FocusingTheEditorMakesItTheDebuggersCurrentEditor()
        {
            using (var addOn = new AddOn())
            {
                // Focusing the console first makes focusing the editor a real change.
                AddOn.All(addOn.Console.Control).OfType<TextBox>().First().Focus();
                Application.DoEvents();
                addOn.Debugger.CurrentEditor = null;
                AddOn.All(addOn.Editor).OfType<TextBox>().Single().Focus();
                AddOn.Pump(() => addOn.Debugger.CurrentEditor != null);

                Assert.Same(addOn.Editor, addOn.Debugger.CurrentEditor);
            }
        }
    }
}
