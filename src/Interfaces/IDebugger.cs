/*
 * Declares the debugger: it runs the current editor's script, a named file or a text, with or
 * without debugging, breaks or stops a run, and sets variables in its runspace. Its events report
 * a run's start, completion, failure, suspension and resumption, the editor to activate, and each
 * kind of output the script writes.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PowerGui.AddOn.Interfaces
{
    /// <summary>
    /// Runs scripts, with or without debugging, and reports what they do.
    /// </summary>
    public interface IDebugger
    {
        object InternalDebugger { get; }
        IScriptEditor CurrentEditor { get; set; }
        Runspace Runspace { get; }
        void Execute();
        void ExecuteNoDebug();
        void Execute(string fileName);
        void ExecuteText(string script);
        void Break();
        void Stop();
        void SetVariable(string name, object obj);
        event EventHandler ScriptStarted;
        event EventHandler ScriptCompleted;
        event EventHandler<EventArgs<IPipelineStateInfo>> ScriptFailed;
        event EventHandler<EventArgs<IScriptPosition>> ScriptSuspended;
        event EventHandler ScriptResumed;
        event EventHandler<EventArgs<IScriptEditor, bool>> ActivateEditor;
        event EventHandler<EventArgs<string>> Write;
        event EventHandler<EventArgs<string>> WriteWarning;
        event EventHandler<EventArgs<string>> WriteError;
        event EventHandler<EventArgs<string>> WriteVerbose;
        event EventHandler<EventArgs<string>> WriteDebug;
        event EventHandler<EventArgs<ProgressRecord>> WriteProgress;
    }
}
