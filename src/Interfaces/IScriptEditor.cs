using System;
using System.Text;
using System.Windows.Forms;

namespace PowerGui.AddOn.Interfaces
{
    /// <summary>
    /// A script editor the host can show, load, save and print.
    /// </summary>
    public interface IScriptEditor
    {
        Guid Id { get; }
        string FileName { get; }
        Encoding DocumentEncoding { get; set; }
        Control EditorControl { get; }
        IEditorFontAndColors FontAndColors { get; }
        void Initialize();
        void ShowSnippetSelector();
        void LoadFile(string filename);
        void SaveFile();
        void SaveFile(string filename);
        void ShowPrintDialog();
        void ShowPageSetupForm();
    }
}
