// Stand-in for the host script editor's console window and host dialogs
// (Quest.PowerGUI.UI.WinForm.Controls, Quest.PowerGUI.Engine.Shared), which cannot be had here: an
// output box and an input line; Enter hands the typed line to the view model, a resize hands it the
// width in characters. The dialogs are small modal forms.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Management.Automation;
using System.Windows.Forms;
using Quest.PowerGUI.Engine.Shared;
using Quest.PowerGUI.Engine.Shell.Host;
using Quest.PowerGUI.ScriptEditor.Shared;
using StandIns;

namespace Quest.PowerGUI.Engine.Shared
{
    public class MonadFieldDescription
    {
        public MonadFieldDescription(string name, string parameterTypeFullName, string helpMessage, object defaultValue)
        {
            Name = name;
            ParameterTypeFullName = parameterTypeFullName;
            HelpMessage = helpMessage;
            DefaultValue = defaultValue;
        }

        public string Name { get; private set; }
        public string ParameterTypeFullName { get; private set; }
        public string HelpMessage { get; private set; }
        public object DefaultValue { get; private set; }

        public object GetDefaultValue()
        {
            return DefaultValue;
        }
    }

    public class MonadCommandParameter
    {
        public object Value { get; private set; }

        public static MonadCommandParameter CreateFromPSObject(string name, string typeName, object value)
        {
            return new MonadCommandParameter { Value = value };
        }
    }

    public class MonadCommandParameterInfo
    {
        public MonadCommandParameterInfo(string name, string typeName, string helpMessage)
        {
            Name = name;
            HelpMessage = helpMessage;
        }

        public string Name { get; private set; }
        public string HelpMessage { get; private set; }
        public MonadCommandParameter ParamValue { get; set; }
    }

    public class MonadCommandInfo
    {
        public MonadCommandInfo(bool isCmdlet, string name, string snapin, string definition, MonadCommandParameterInfo[] parameters)
        {
            Parameters = parameters;
        }

        public MonadCommandParameterInfo[] Parameters { get; private set; }
    }
}

namespace Quest.PowerGUI.UI.WinForm.Controls
{
    public enum OutputViewType { Output, Debug, Error, Verbose, Warning }

    public class InputOutputViewModel
    {
        public event EventHandler<string> OutputRequested;
        public event EventHandler<TypedEventArgs<int>> ResizeOutput;

        public bool InputEnabled { get; set; }

        internal void RequestOutput(string command)
        {
            if (OutputRequested != null) OutputRequested(this, command);
        }

        internal void Resize(int widthInCharacters)
        {
            if (ResizeOutput != null) ResizeOutput(this, new TypedEventArgs<int>(widthInCharacters));
        }
    }

    public class Input_Output_Window : UserControl
    {
        private readonly RichTextBox _output = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, DetectUrls = false };
        private readonly PSSyntaxEditorControl edbCommand = new PSSyntaxEditorControl { Dock = DockStyle.Bottom, Height = 26, LineNumbering = false };
        private readonly InputOutputViewModel _model = new InputOutputViewModel();

        public Input_Output_Window()
        {
            Controls.Add(_output);
            Controls.Add(edbCommand);
            edbCommand.KeyDown += CommandKeyDown;
        }

        protected InputOutputViewModel Model { get { return _model; } }

        public Color DebugBackgroundColor { get; set; }

        /// <summary>Readies the input line.</summary>
        public void Initialize()
        {
            edbCommand.Initialize();
            _model.InputEnabled = true;
        }

        /// <summary>Writes the prompt; callable from any thread.</summary>
        public void Init(string prompt)
        {
            if (InvokeRequired)
                Invoke(new Action<string>(Init), prompt);
            else
                Append(prompt, ForeColor, BackColor);
        }

        public void CleanOutputWindow()
        {
            _output.Clear();
        }

        public void AppendText(string text, OutputViewType type)
        {
            Append(text, type == OutputViewType.Output ? ForeColor : type == OutputViewType.Error ? Color.Red : type == OutputViewType.Warning ? Color.Orange : Color.Cyan, BackColor);
        }

        public void AppendText(string text, ConsoleColor foregroundColor, ConsoleColor backgroundColor)
        {
            Append(text, ToColor(foregroundColor), ToColor(backgroundColor));
        }

        private static Color ToColor(ConsoleColor color)
        {
            return color == ConsoleColor.DarkYellow ? Color.Olive : Color.FromName(color.ToString());
        }

        /// <summary>Each text starts on a line of its own.</summary>
        private void Append(string text, Color foreColor, Color backColor)
        {
            if (_output.TextLength > 0 && !_output.Text.EndsWith("\n")) _output.AppendText("\n");
            _output.Select(_output.TextLength, 0);
            _output.SelectionColor = foreColor;
            _output.SelectionBackColor = backColor;
            _output.AppendText(text);
        }

        private void CommandKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = e.SuppressKeyPress = true;
            string command = edbCommand.Document.Text.Trim();
            edbCommand.Document.Text = "";
            _output.AppendText(command);
            _model.RequestOutput(command);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _model.Resize(_output.ClientSize.Width * 10 / Math.Max(1, TextRenderer.MeasureText("MMMMMMMMMM", Font).Width));
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            _output.BackColor = BackColor;
        }

        protected override void OnForeColorChanged(EventArgs e)
        {
            base.OnForeColorChanged(e);
            _output.ForeColor = ForeColor;
        }
    }

    public class ParametersPromptForm : OkCancelForm
    {
        private readonly Dictionary<string, TextBox> _fields = new Dictionary<string, TextBox>();

        public ParametersPromptForm(MonadCommandInfo command, string caption, string description) : base(caption, description)
        {
            foreach (var parameter in command.Parameters)
                _fields[parameter.Name] = AddField(parameter.Name + (string.IsNullOrEmpty(parameter.HelpMessage) ? "" : " (" + parameter.HelpMessage + ")"), Convert.ToString(parameter.ParamValue.Value));
        }

        public Dictionary<string, object> GetResult2()
        {
            return _fields.ToDictionary(f => f.Key, f => (object)f.Value.Text);
        }
    }

    public class PromptForChoice : OkCancelForm
    {
        private readonly ListBox _choices;

        public PromptForChoice(string caption, string message, string[] choices, int defaultChoice) : base(caption, message)
        {
            _choices = AddList(choices.Select(c => c.Replace("&", "")).ToArray(), defaultChoice);
        }

        public int GetResult()
        {
            return _choices.SelectedIndex;
        }
    }

    public static class CredentialPromptController
    {
        /// <summary>Asks for a user name and password; Cancel ends the caller's run.</summary>
        public static void Prompt(string caption, string message, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options, ref string userName, ref string password)
        {
            using (var form = new CredentialForm(caption, message, userName))
            {
                if (form.ShowDialog() != DialogResult.OK) MonadHostCallbackException.Throw();
                userName = form.UserName.Text;
                password = form.Password.Text;
            }
        }

        private class CredentialForm : OkCancelForm
        {
            public readonly TextBox UserName, Password;

            public CredentialForm(string caption, string message, string userName) : base(caption, message)
            {
                UserName = AddField("User name", userName);
                Password = AddField("Password", "");
                Password.UseSystemPasswordChar = true;
            }
        }
    }
}
