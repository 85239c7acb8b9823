// Stand-in for the host script editor's engine (Quest.PowerGUI.Engine.* and the debugger manager),
// which cannot be had here. It is not PowerShell: a run hands each line of the script to the host
// UI by its first word (Write-Host, Write-Output, Write-Warning, Write-Error, Write-Verbose,
// Write-Debug, Write-Progress, Clear-Host, Read-Host, Get-Credential, a line ending in -Confirm,
// Start-Sleep, Import-Module, Add-PSSnapin, throw; any other line is written as it stands), after
// replacing each $name with that runspace variable's value. Breakpoints stop a debug run at their
// line, and it resumes at once: there is no stepping.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using ActiproSoftware.SyntaxEditor;
using Quest.PowerGUI.Engine.Shared;
using Quest.PowerGUI.Engine.Shell;
using Quest.PowerGUI.Engine.Shell.Host;
using Quest.PowerGUI.Engine.Shell.Host.SnapIn;
using Quest.PowerGUI.ScriptEditor.Shared;

namespace Quest.PowerGUI.Engine.Shell
{
    public enum ShellExecutingState { Idle, Running }

    public class ScriptParameters
    {
        public bool NewThread { get; set; }
        public bool Nested { get; set; }
    }

    public interface IShellPart
    {
        Runspace Runspace { get; }
        List<SnapinInfo> GetModulesSnapins(bool refresh, ScriptParameters parameters);
    }

    /// <summary>A runspace and the modules and snap-ins loaded into it.</summary>
    public class MonadShell : IShellPart
    {
        private readonly List<SnapinInfo> _loaded = new List<SnapinInfo>();

        public MonadShell()
        {
            Runspace = new Runspace();
        }

        public Runspace Runspace { get; private set; }

        public List<SnapinInfo> GetModulesSnapins(bool refresh, ScriptParameters parameters)
        {
            lock (_loaded) return new List<SnapinInfo>(_loaded);
        }

        public void Load(SnapinInfo snapin)
        {
            lock (_loaded)
                if (!_loaded.Any(s => s.Name.Equals(snapin.Name, StringComparison.OrdinalIgnoreCase)))
                    _loaded.Add(snapin);
        }
    }

    /// <summary>Plain: the stand-in has no command list to import.</summary>
    public static class CmdLetImporter
    {
        public static void ImportCommands(IShellPart shell, SettingsManager settings)
        {
        }
    }
}

namespace Quest.PowerGUI.Engine.Shell.Host.SnapIn
{
    /// <summary>Names the modules and snap-ins a new shell loads.</summary>
    public delegate IEnumerable<SnapinInfo> LoadSnapinsCallback();
}

namespace Quest.PowerGUI.Engine.Shell.Host
{
    public enum SnapinType { Snapin, Module }

    public class SnapinInfo
    {
        public SnapinInfo(string name, SnapinType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }
        public SnapinType Type { get; private set; }
    }

    public enum HostCallbackParameterTypeEnum
    {
        Write, WriteLine, Write2, Prompt, Promt, PromtForChoice, PromptForCredential, ReadLine,
        ReadLineAsSecureString, ReadLineAsString, ClearScreen, HostExit, Continue, CompletePipeline, CreateDebugger
    }

    /// <summary>Names that mean the same write share a value.</summary>
    public enum HostWriteTypeEnum
    {
        Write, WriteLine, WriteWithParams, Write2 = WriteWithParams, WriteLineWithParams, WriteLine2 = WriteLineWithParams,
        WriteDebugLine, WriteDebug = WriteDebugLine, WriteErrorLine, WriteError = WriteErrorLine,
        WriteVerboseLine, WriteVerbose = WriteVerboseLine, WriteWarningLine, WriteWarning = WriteWarningLine, Progress
    }

    public delegate void MonadHostCallback(HostCallbackParameter param);

    /// <summary>Thrown by a host that the user cancelled; it ends the run.</summary>
    public class MonadHostCallbackException : Exception
    {
        public MonadHostCallbackException() : base("The operation was cancelled by the user.")
        {
        }

        public static void Throw()
        {
            throw new MonadHostCallbackException();
        }
    }

    public class HostCallbackParameter : EventArgs
    {
        public HostCallbackParameter(HostCallbackParameterTypeEnum type, string message)
        {
            Type = type;
            Message = message;
        }

        public HostCallbackParameterTypeEnum Type { get; private set; }
        public string Message { get; private set; }
    }

    public class HostWriteCallbackParameter : HostCallbackParameter
    {
        public HostWriteCallbackParameter(HostWriteTypeEnum writeType, string value)
            : base(HostCallbackParameterTypeEnum.Write, value)
        {
            WriteType = writeType;
            ForegroundColor = ConsoleColor.Gray;
            BackgroundColor = ConsoleColor.Black;
        }

        public HostWriteTypeEnum WriteType { get; private set; }
        public string Value { get { return Message; } }
        public ConsoleColor ForegroundColor { get; set; }
        public ConsoleColor BackgroundColor { get; set; }
        public ProgressRecord Record { get; set; }
    }

    public class HostPromtParameter : HostCallbackParameter
    {
        public HostPromtParameter(string caption, string message, string cmdlet, MonadFieldDescription[] descriptions)
            : base(HostCallbackParameterTypeEnum.Promt, message)
        {
            Caption = caption;
            CmdLet = cmdlet;
            Descriptions = descriptions;
        }

        public string Caption { get; private set; }
        public string CmdLet { get; private set; }
        public MonadFieldDescription[] Descriptions { get; private set; }
        public Dictionary<string, object> Result { get; set; }
    }

    public class HostPromtForChoiceParameter : HostCallbackParameter
    {
        public HostPromtForChoiceParameter(string caption, string message, string[] descriptions, int defaultChoice)
            : base(HostCallbackParameterTypeEnum.PromtForChoice, message)
        {
            Caption = caption;
            Descriptions = descriptions;
            DefaultChoice = defaultChoice;
            Result = -1;
        }

        public string Caption { get; private set; }
        public string[] Descriptions { get; private set; }
        public int DefaultChoice { get; private set; }
        public int Result { get; set; }
    }

    public class HostPromptForCredentialParameter : HostCallbackParameter
    {
        public HostPromptForCredentialParameter(string caption, string message, string userName, string targetName)
            : base(HostCallbackParameterTypeEnum.PromptForCredential, message)
        {
            Caption = caption;
            UserName = userName;
            TargetName = targetName;
        }

        public string Caption { get; private set; }
        public string TargetName { get; private set; }
        public PSCredentialTypes AllowedCredentialTypes { get; set; }
        public PSCredentialUIOptions Options { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    /// <summary>The shared host: its UI hands each call to the newest debugger manager.</summary>
    public class MonadHost
    {
        public MonadHost()
        {
            UI = new MonadHostUserInterface(this);
        }

        public ScriptEditor.Shared.Debugger.DebuggerManager DebuggerManager { get; set; }
        public MonadHostUserInterface UI { get; private set; }

        /// <summary>Plain: the host's writes reach the window through the manager's HostCallBack.</summary>
        public void SetOutput(object output)
        {
        }
    }

    public class MonadHostUserInterface : PSHostUserInterface
    {
        private readonly MonadHost _host;

        internal MonadHostUserInterface(MonadHost host)
        {
            _host = host;
        }

        /// <summary>Raises one host callback and returns the parameter, with the host's answer.</summary>
        public T Callback<T>(T parameter) where T : HostCallbackParameter
        {
            _host.DebuggerManager.OnHostCallBack(parameter);
            return parameter;
        }
    }
}

namespace Quest.PowerGUI.ScriptEditor.Shared.Debugger
{
    public enum RunScriptMode { Normal, Execute, Run, Silent }

    public class ScriptProvider
    {
        public string Script { get; set; }
        public string ScriptName { get; set; }
    }

    public interface IDebuggerUserSettings
    {
        bool DebugInNewRunspace { get; set; }
        bool IsIgnoreSignature { get; set; }
        bool LoadProfiles { get; set; }
        bool STAMode { get; set; }
        bool UseBreaking { get; set; }
    }

    public class PipelineStateInfoEventArgs : EventArgs
    {
        public PipelineStateInfoEventArgs(string scriptFileName, bool stopExecutionError, int lineNumber, int offsetInLine, string message, string source, string stackTrace)
        {
            ScriptFileName = scriptFileName;
            StopExecutionError = stopExecutionError;
            LineNumber = lineNumber;
            OffsetInLine = offsetInLine;
            Message = message;
            Source = source;
            StackTrace = stackTrace;
        }

        public string ScriptFileName { get; private set; }
        public bool StopExecutionError { get; private set; }
        public int LineNumber { get; private set; }
        public int OffsetInLine { get; private set; }
        public string Message { get; private set; }
        public string Source { get; private set; }
        public string StackTrace { get; private set; }
    }

    public interface IDebuggerManager
    {
        event EventHandler<HostCallbackParameter> HostCallBack;
        event EventHandler ScriptCompleted;
        PSSyntaxEditorControl CurrentPSControl { get; set; }
        IShellPart Shell { get; }
        bool DebugEnabled { get; }
        ShellExecutingState State { get; }
        void Execute(ScriptProvider provider, RunScriptMode mode);
        void BreakDebug();
        void StopDebug();
        string GetPrompt(Runspace runspace, out bool supported);
        IShellPart GetCurrentMonadShell(RunScriptMode mode, LoadSnapinsCallback snapins);
        void PSSyntaxEditorControl_ToggleBreakpoint(PSSyntaxEditorControl editor, int offset, bool simpleAlgorithm);
        void PSSyntaxEditorControl_DocumentIndicatorAdded(object sender, Indicator indicator);
        void PSSyntaxEditorControl_DocumentIndicatorRemoved(object sender, Indicator indicator);
        void PSSyntaxEditorControl_DocumentIndicatorResized(object sender, Indicator indicator);
    }

    public class DebuggerManager : IDebuggerManager
    {
        private static readonly MonadHost Host = new MonadHost();
        private readonly IDebuggerUserSettings _userSettings;
        private readonly List<Indicator> _breakpoints = new List<Indicator>();
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private readonly object _runLock = new object();
        private readonly object _shellLock = new object();
        private volatile bool _breakNext;

        public DebuggerManager(SettingsManager settings, IDebuggerUserSettings userSettings)
        {
            _userSettings = userSettings;
        }

        public static MonadHost PSHost { get { return Host; } }

        public event EventHandler<HostCallbackParameter> HostCallBack;
        public event EventHandler ScriptStarted;
        public event EventHandler ScriptCompleted;
        public event EventHandler<PipelineStateInfoEventArgs> ScriptFailed;
        public event EventHandler<TypedEventArgs<SEPosition>> ScriptSuspended;
        public event EventHandler<TypedEventArgs<SEPosition>> ScriptResumed;

        public PSSyntaxEditorControl CurrentPSControl { get; set; }
        public IShellPart Shell { get; private set; }
        public bool DebugEnabled { get; private set; }
        public ShellExecutingState State { get; private set; }

        internal void OnHostCallBack(HostCallbackParameter parameter)
        {
            if (HostCallBack != null) HostCallBack(this, parameter);
        }

        public string GetPrompt(Runspace runspace, out bool supported)
        {
            supported = true;
            return "PS " + Environment.CurrentDirectory + "> ";
        }

        public IShellPart GetCurrentMonadShell(RunScriptMode mode, LoadSnapinsCallback snapins)
        {
            lock (_shellLock)
            {
                if (Shell == null)
                {
                    var shell = new MonadShell();
                    foreach (var snapin in snapins == null ? Enumerable.Empty<SnapinInfo>() : snapins())
                        shell.Load(snapin);
                    Shell = shell;
                }
                return Shell;
            }
        }

        public void PSSyntaxEditorControl_ToggleBreakpoint(PSSyntaxEditorControl editor, int offset, bool simpleAlgorithm)
        {
            int line = editor.Document.LineFromOffset(offset);
            var existing = editor.Document.Indicators.FirstOrDefault(i => i.Line == line);
            if (existing != null)
                editor.Document.RemoveIndicator(existing);
            else
                editor.Document.AddIndicator(new Indicator(editor.Document, line));
        }

        public void PSSyntaxEditorControl_DocumentIndicatorAdded(object sender, Indicator indicator)
        {
            lock (_breakpoints) _breakpoints.Add(indicator);
        }

        public void PSSyntaxEditorControl_DocumentIndicatorRemoved(object sender, Indicator indicator)
        {
            lock (_breakpoints) _breakpoints.Remove(indicator);
        }

        /// <summary>Plain: the stand-in's breakpoints keep the line they were set on.</summary>
        public void PSSyntaxEditorControl_DocumentIndicatorResized(object sender, Indicator indicator)
        {
        }

        private bool HasBreakpoint(string fileName, int line)
        {
            lock (_breakpoints)
                return fileName != null && _breakpoints.Any(b => b.Line == line && b.Document.Filename != null && Path.GetFullPath(b.Document.Filename) == Path.GetFullPath(fileName));
        }

        public void BreakDebug()
        {
            _breakNext = true;
        }

        public void StopDebug()
        {
            _stop.Set();
        }

        /// <summary>Runs the script on a worker thread; every run ends in ScriptCompleted.</summary>
        public void Execute(ScriptProvider provider, RunScriptMode mode)
        {
            GetCurrentMonadShell(mode, null);
            new Thread(() => Run(provider, mode)) { IsBackground = true }.Start();
        }

        private void Run(ScriptProvider provider, RunScriptMode mode)
        {
            lock (_runLock)
            {
                _stop.Reset();
                _breakNext = false;
                State = ShellExecutingState.Running;
                DebugEnabled = mode == RunScriptMode.Execute;
                string file = provider.Script == null ? provider.ScriptName : null;
                string[] lines = new string[0];
                int number = 0;
                try
                {
                    if (ScriptStarted != null) ScriptStarted(this, EventArgs.Empty);
                    string script = provider.Script ?? File.ReadAllText(file);
                    lines = script.Replace("\r", "").Split('\n');
                    for (; number < lines.Length && !_stop.WaitOne(0); number++)
                    {
                        string line = lines[number].Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (DebugEnabled && (_breakNext || _userSettings.UseBreaking && HasBreakpoint(file, number + 1)))
                            Suspend(new Document { Filename = file, Text = script }, number + 1, lines[number]);
                        RunLine(line);
                    }
                }
                catch (Exception e)
                {
                    if (e is TargetInvocationException) e = e.InnerException;
                    var thrown = e as ScriptThrow;
                    if (!(e is MonadHostCallbackException) && ScriptFailed != null)
                        ScriptFailed(this, new PipelineStateInfoEventArgs(file, true, number + 1, thrown != null ? lines[number].IndexOf("throw", StringComparison.OrdinalIgnoreCase) + 1 : 0, e.Message,
                            thrown != null ? lines[number].Trim() : e.Source, "at <ScriptBlock>, " + (file ?? "<No file>") + ": line " + (number + 1)));
                }
                finally
                {
                    State = ShellExecutingState.Idle;
                    DebugEnabled = false;
                    if (ScriptCompleted != null) ScriptCompleted(this, EventArgs.Empty);
                }
            }
        }

        private void Suspend(Document document, int line, string text)
        {
            _breakNext = false;
            var position = new TypedEventArgs<SEPosition>(new SEPosition(document, line, text.Length - text.TrimStart().Length + 1, document.LineStartOffset(line)));
            if (ScriptSuspended != null) ScriptSuspended(this, position);
            if (ScriptResumed != null) ScriptResumed(this, position);
        }

        private void RunLine(string line)
        {
            var ui = PSHost.UI;
            string text = Regex.Replace(line, @"\$(\w+)", m => Convert.ToString(Shell.Runspace.SessionStateProxy.GetVariable(m.Groups[1].Value), CultureInfo.InvariantCulture));
            if (text.EndsWith(" -Confirm", StringComparison.OrdinalIgnoreCase))
            {
                string action = text.Substring(0, text.Length - " -Confirm".Length);
                var choice = ui.Callback(new HostPromtForChoiceParameter("Confirm", "Are you sure you want to perform this action?\n" + action, new[] { "&Yes", "&No" }, 0));
                if (choice.Result == 0) RunLine(action);
                return;
            }
            int space = text.IndexOf(' ');
            string command = (space < 0 ? text : text.Substring(0, space)).ToLowerInvariant();
            string[] args = Regex.Matches(space < 0 ? "" : text.Substring(space), "\"([^\"]*)\"|'([^']*)'|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value).ToArray();
            string rest = string.Join(" ", args);
            switch (command)
            {
                case "write-host":
                    var write = new HostWriteCallbackParameter(HostWriteTypeEnum.WriteLineWithParams, string.Join(" ", args.Where((a, i) => !a.StartsWith("-") && (i == 0 || !args[i - 1].StartsWith("-")))));
                    for (int i = 0; i + 1 < args.Length; i++)
                    {
                        if (args[i].Equals("-ForegroundColor", StringComparison.OrdinalIgnoreCase)) write.ForegroundColor = (ConsoleColor)Enum.Parse(typeof(ConsoleColor), args[i + 1], true);
                        if (args[i].Equals("-BackgroundColor", StringComparison.OrdinalIgnoreCase)) write.BackgroundColor = (ConsoleColor)Enum.Parse(typeof(ConsoleColor), args[i + 1], true);
                    }
                    ui.Callback(write);
                    break;
                case "write-output": ui.Callback(new HostWriteCallbackParameter(HostWriteTypeEnum.WriteLine, rest)); break;
                case "write-warning": ui.Callback(new HostWriteCallbackParameter(HostWriteTypeEnum.WriteWarningLine, rest)); break;
                case "write-error": ui.Callback(new HostWriteCallbackParameter(HostWriteTypeEnum.WriteErrorLine, rest)); break;
                case "write-verbose": ui.Callback(new HostWriteCallbackParameter(HostWriteTypeEnum.WriteVerboseLine, rest)); break;
                case "write-debug": ui.Callback(new HostWriteCallbackParameter(HostWriteTypeEnum.WriteDebugLine, rest)); break;
                case "write-progress":
                    ui.Callback(new HostWriteCallbackParameter(HostWriteTypeEnum.Progress, rest) { Record = new ProgressRecord(0, args.FirstOrDefault(), args.Skip(1).FirstOrDefault()) });
                    break;
                case "clear-host": ui.Callback(new HostCallbackParameter(HostCallbackParameterTypeEnum.ClearScreen, null)); break;
                case "read-host":
                    string prompt = args.FirstOrDefault() ?? "Value";
                    var field = new MonadFieldDescription(prompt, typeof(string).FullName, null, args.Skip(1).FirstOrDefault());
                    var answer = ui.Callback(new HostPromtParameter("Read-Host", prompt, "Read-Host", new[] { field })).Result;
                    if (answer == null) MonadHostCallbackException.Throw();
                    ui.Callback(new HostWriteCallbackParameter(HostWriteTypeEnum.WriteLine, Convert.ToString(answer[prompt])));
                    break;
                case "get-credential":
                    var credential = ui.Callback(new HostPromptForCredentialParameter("Credential request", "Enter your credentials.", args.FirstOrDefault(), ""));
                    ui.Callback(new HostWriteCallbackParameter(HostWriteTypeEnum.WriteLine, credential.UserName));
                    break;
                case "start-sleep": _stop.WaitOne(TimeSpan.FromSeconds(double.Parse(args.Last(), CultureInfo.InvariantCulture))); break;
                case "import-module": ((MonadShell)Shell).Load(new SnapinInfo(rest, SnapinType.Module)); break;
                case "add-pssnapin": ((MonadShell)Shell).Load(new SnapinInfo(rest, SnapinType.Snapin)); break;
                case "throw": throw new ScriptThrow(rest);
                default: ui.Callback(new HostWriteCallbackParameter(HostWriteTypeEnum.WriteLine, text)); break;
            }
        }

        private class ScriptThrow : Exception
        {
            public ScriptThrow(string message) : base(message)
            {
            }
        }
    }
}
