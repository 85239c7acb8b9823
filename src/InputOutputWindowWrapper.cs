/*
 * Exposes the host's input/output window as an IConsole through composition and wires it to the
 * PowerShell debugger's host. Construction loads the shared configuration, routes host output
 * here, subscribes to model and debugger events, loads the PowerShell syntax definition and places
 * the prompt. HostCallback moves host callbacks onto the UI thread. It sends writes to the output
 * pane and prompts to modal dialogs, whose results go back into the callback parameter. Output
 * requests from the model run as silent scripts, and each completed script refreshes the prompt.
 */
using PowerGui.AddOn.Interfaces;
using Quest.PowerGUI;
using Quest.PowerGUI.Engine.Shared;
using Quest.PowerGUI.Engine.Shell.Host;
using Quest.PowerGUI.ScriptEditor;
using Quest.PowerGUI.ScriptEditor.Shared;
using Quest.PowerGUI.ScriptEditor.Shared.Debugger;
using Quest.PowerGUI.UI.WinForm.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Windows.Forms;

namespace PowerGui.AddOn.Impl
{
    [Export(typeof(IConsole))]    
    public class InputOutputWindowWrapper : Input_Output_Window, IConsole
    {
        private PowerShellDebugger _debugger;

        [ImportingConstructor]
        public InputOutputWindowWrapper([Import]IPowerGui powerGui, [Import]ConfigLoader configLoader, [Import] PowerShellDebugger debugger)
            : base()
        {
            // Runs the one-time configuration load before any host wiring; after the first
            // successful load it returns at once.
            configLoader.LoadSettings();
            DebuggerManager.PSHost.SetOutput(this);
            Model.OutputRequested += Model_OutputRequested;
            Model.ResizeOutput += Model_ResizeOutput;
            debugger.Debugger.HostCallBack += EventHostCallback;
            debugger.Debugger.ScriptCompleted += Debugger_ScriptCompleted;
            Font = EditorSettings.Instance.Font;
            // Must be assigned before SetOutputWindowLocation below, which dereferences this
            // field.
            _debugger = debugger;
            string syntaxPath = Path.Combine(powerGui.InstallPath, @"PowerShellSyntax.xml");
            // PowerShellSyntax.xml is expected directly in the host's install folder.
            SyntaxEditor.Document.LoadLanguageFromXml(syntaxPath, 0);
            SetOutputWindowLocation();
            base.Initialize();
            DebugBackgroundColor = Color.Black;
            DebugBackgroundColor = Color.Red;
            BackColor = Color.Black;
            ForeColor = Color.Wheat;
        }

        public UserControl Control { get { return this; } }
        /// <summary>
        /// Asks the debugger for the prompt of the shell's runspace. The window is initialised with
        /// it only when the host reports extended support and the control is not disposed.
        /// </summary>
        private void SetOutputWindowLocation()
        {
            bool exSupport;
            string prompt = _debugger.Debugger.GetPrompt(_debugger.Debugger.Shell.Runspace, out exSupport);
            if (!exSupport || IsDisposed)
            {
                return;
            }
            Init(prompt);
        }
        /// <summary>
        /// Refreshes the prompt each time a script finishes.
        /// </summary>
        private void Debugger_ScriptCompleted(object sender, EventArgs e)
        {
            SetOutputWindowLocation();
        }
        /// <summary>
        /// Widths of 1 or less are ignored. Otherwise only the buffer width changes and the height
        /// is kept: a value of 120 with a 3000-line buffer gives 120 by 3000.
        /// </summary>
        void Model_ResizeOutput(object sender, TypedEventArgs<int> e)
        {
            if (e.Value > 1)
            {
                DebuggerManager.PSHost.UI.RawUI.BufferSize = new System.Management.Automation.Host.Size(e.Value, DebuggerManager.PSHost.UI.RawUI.BufferSize.Height);
            }
        }

        void EventHostCallback(object sender, HostCallbackParameter e)
        {
            HostCallback(e);
        }
        /// <summary>
        /// Invoke reruns this method on the UI thread and blocks until it returns, so a prompt's
        /// result is set before the calling thread continues.
        /// </summary>
        void HostCallback(HostCallbackParameter param)
        {
            if (InvokeRequired)
            {
                Invoke(new MonadHostCallback(HostCallback), param);
                return;
            }

            switch (param.Type)
            {
                case HostCallbackParameterTypeEnum.Write:
                    HostWriteCallback((HostWriteCallbackParameter)param);
                    return;
                case HostCallbackParameterTypeEnum.WriteLine:
                    break;
                case HostCallbackParameterTypeEnum.Prompt:
                    break;
                case HostCallbackParameterTypeEnum.ReadLine:
                    break;
                case HostCallbackParameterTypeEnum.ReadLineAsSecureString:
                    break;
                case HostCallbackParameterTypeEnum.ReadLineAsString:
                    break;
                case HostCallbackParameterTypeEnum.ClearScreen:
                    CleanOutputWindow();
                    break;
                case HostCallbackParameterTypeEnum.Promt:
                    // These casts assume the parameter object matches its Type value; a mismatch
                    // throws InvalidCastException.
                    ParameterTypeCallback((HostPromtParameter)param);
                    break;
                case HostCallbackParameterTypeEnum.PromtForChoice:
                    ChoiceTypeCallback((HostPromtForChoiceParameter)param);
                    break;
                case HostCallbackParameterTypeEnum.PromptForCredential:
                    PromptForCredentialCallback((HostPromptForCredentialParameter)param);
                    break;

            }
        }
        /// <summary>
        /// Maps each write kind to an output view. Debug, verbose and warning text gets a label, so
        /// a warning "disk low" appears as "Warning: disk low" in the Warning view.
        /// </summary>
        void HostWriteCallback(HostWriteCallbackParameter param)
        {
            if (param == null) throw new ArgumentNullException();

            switch (param.WriteType)
            {
                case HostWriteTypeEnum.Write:
                case HostWriteTypeEnum.WriteLine:
                    Write(param.Value, OutputViewType.Output);
                    break;
                case HostWriteTypeEnum.WriteLineWithParams:
                case HostWriteTypeEnum.WriteWithParams:
                    WriteWithParam(param);
                    break;
                case HostWriteTypeEnum.WriteDebugLine:
                    Write("Debug: " + param.Value, OutputViewType.Debug);
                    break;
                case HostWriteTypeEnum.WriteErrorLine:
                    Write(param.Value, OutputViewType.Error);
                    break;
                case HostWriteTypeEnum.WriteVerboseLine:
                    Write(String.Format("Verbose: {0}", param.Value), OutputViewType.Verbose);
                    break;
                case HostWriteTypeEnum.WriteWarningLine:
                    Write("Warning: " + param.Value, OutputViewType.Warning);
                    break;
            }
        }

        void Write(string text, OutputViewType outputType)
        {
            AppendText(text, outputType);
        }
        /// <summary>
        /// Skips a disposed window, moves to the UI thread if needed, then appends with the
        /// parameter's own colors.
        /// </summary>
        void WriteWithParam(HostWriteCallbackParameter param)
        {
            if (!IsDisposed)
            {
                if (InvokeRequired)
                {
                    Action<HostWriteCallbackParameter> writeWithParam = WriteWithParam;
                    Invoke(writeWithParam, param);
                    return;
                }
                AppendText(param.Value, param.ForegroundColor, param.BackgroundColor);
            }
        }

        /// <summary>
        /// Builds one parameter entry per field description, each with a value made from its name,
        /// type name and default, and stores the dialog's name-to-value dictionary in p.Result.
        /// </summary>
        void ParameterTypeCallback(HostPromtParameter p)
        {
            List<MonadCommandParameterInfo> paramInfos = new List<MonadCommandParameterInfo>();
            foreach (MonadFieldDescription desc in p.Descriptions)
            {
                if (desc.DefaultValue != null)
                {
                    desc.DefaultValue.ToString();
                }
                MonadCommandParameterInfo pInfo = new MonadCommandParameterInfo(desc.Name, desc.ParameterTypeFullName, desc.HelpMessage);
                MonadCommandParameter param = MonadCommandParameter.CreateFromPSObject(desc.Name, desc.ParameterTypeFullName, desc.GetDefaultValue());
                pInfo.ParamValue = param;
                paramInfos.Add(pInfo);
            }
            p.Result = ShowParamDialog(p.Caption, p.Message, paramInfos.ToArray(), p.CmdLet);
        }
        /// <summary>
        /// Shows a modal parameter form; any result other than OK raises the host callback
        /// exception instead of returning values.
        /// </summary>
        Dictionary<string, object> ShowParamDialog(string caption, string description, MonadCommandParameterInfo[] parameters, string cmdlet)
        {
            MonadCommandInfo mInfo = new MonadCommandInfo(true, cmdlet, null, null, parameters);
            using (ParametersPromptForm form = new ParametersPromptForm(mInfo, caption, description))
            {
                DialogResult result = form.ShowDialog();
                if (result != DialogResult.OK)
                {
                    MonadHostCallbackException.Throw();
                }
                else
                {
                    return form.GetResult2();
                }
            }
            return null;
        }
        /// <summary>
        /// The user name goes in pre-filled, the password starts null, and both come back through
        /// the ref arguments.
        /// </summary>
        void PromptForCredentialCallback(HostPromptForCredentialParameter param)
        {
            string uname = param.UserName;
            string pw = null;
            CredentialPromptController.Prompt(param.Caption, param.Message, param.TargetName, param.AllowedCredentialTypes, param.Options, ref uname, ref pw);
            param.UserName = uname;
            param.Password = pw;
        }
        /// <summary>
        /// OK stores the chosen result in p.Result; closing any other way raises the host callback
        /// exception and leaves Result unset.
        /// </summary>
        void ChoiceTypeCallback(HostPromtForChoiceParameter p)
        {
            using (PromptForChoice reply = new PromptForChoice(p.Caption, p.Message, p.Descriptions, p.DefaultChoice))
            {
                if (reply.ShowDialog() == DialogResult.OK)
                {
                    p.Result = reply.GetResult();
                }
                else
                {
                    MonadHostCallbackException.Throw();
                }
            }
        }

        /// <summary>
        /// Makes sure a shell exists, enables the input box and runs the requested text as a silent
        /// script; the snap-in delegate reads the console settings ConfigLoader loaded.
        /// </summary>
        private void Model_OutputRequested(object sender, string infoRequested)
        {
            _debugger.Debugger.GetCurrentMonadShell(RunScriptMode.Silent, delegate { return ConfigUtils.GetLoadedSnapins(SettingsManager.ConsoleSettings.Settings); });

            Model.InputEnabled = true;
            ScriptProvider scriptProvider = new ScriptProvider {Script = infoRequested};
            _debugger.Debugger.Execute(scriptProvider, RunScriptMode.Silent);
        }

        public PSSyntaxEditorControl SyntaxEditor
        {
            get
            {
                // Reads the base class's non-public edbCommand field by reflection on every
                // access, so the getter depends on that field keeping its name and type.
                var fieldInfo = typeof (Input_Output_Window).GetField("edbCommand", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.FlattenHierarchy);
                return (PSSyntaxEditorControl) fieldInfo.GetValue(this);
            }
        }
        public InputOutputViewModel Model
        {
            get
            {
                // The base Model property is non-public, so it is fetched by reflection each time;
                // the constructor uses it to subscribe to the output and resize events.
                var propertyInfo = typeof (Input_Output_Window).GetProperty("Model", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.FlattenHierarchy);
                return (InputOutputViewModel)propertyInfo.GetValue(this, null);
            }
        }
    }
}
