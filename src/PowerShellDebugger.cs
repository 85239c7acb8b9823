/*
 * Adapts a lazily created DebuggerManager to the IDebugger contract, exported through composition
 * as one shared instance. The first read of Debugger builds the manager, hands it to the shared
 * host, and subscribes to its start, suspend, resume, failure, completion and host-callback
 * events, which are re-raised here as this class's own events. An auto-reset event acts as a gate:
 * each Execute variant and SetVariable waits on it, and it is set again when a run completes or
 * when starting it throws. On completion, UpdateSettings saves the shell's loaded snapins and
 * modules to the console settings, re-imports commands and re-initializes IntelliSense, and only
 * then is ScriptCompleted raised.
 */
namespace PowerGui.AddOn.Impl
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Threading;
   using Quest.PowerGUI;
   using Quest.PowerGUI.Engine.Shell;
   using Quest.PowerGUI.Engine.Shell.Host;
   using Quest.PowerGUI.Engine.Shell.Host.SnapIn;
   using Quest.PowerGUI.ScriptEditor.Shared;
   using Quest.PowerGUI.ScriptEditor.Shared.Debugger;
   using Interfaces;
   using log4net;

   /// <summary>
   /// With the Shared creation policy, imports of either PowerShellDebugger or IDebugger receive
   /// the same instance, so they share one manager and one gate.
   /// </summary>
   [System.ComponentModel.Composition.Export(typeof(PowerShellDebugger))]
   [System.ComponentModel.Composition.Export(typeof(IDebugger))]
   [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.Shared)]
   public class PowerShellDebugger : IDebuggerUserSettings, IDebugger
   {
      // ReSharper disable RedundantDefaultFieldInitializer
      DebuggerManager _manager = null;
      /// <summary>
      /// Auto-reset gate: each Set lets exactly one waiting caller through and closes again, so
      /// only one run or variable update holds it at a time.
      /// </summary>
      private AutoResetEvent _debugWait = null;
      // ReSharper restore RedundantDefaultFieldInitializer

      public PowerShellDebugger()
      {
         // Created signaled so the first Execute or SetVariable passes without waiting.
         _debugWait = new AutoResetEvent(true);

         this.IsIgnoreSignature = true;
         this.UseBreaking = true;
      }

      #region IDebugger Members

      /// <summary>
      /// Manager to support $Host properties.
      /// </summary>
      public object InternalDebugger
      {
         // Reading this property creates the manager if needed, just as Debugger does.
         get { return this.Debugger; }
      }

      public IDebuggerManager Debugger
      {
         get
         {
            // The manager is built on first use. This can come from Debugger, InternalDebugger,
            // CurrentEditor, Runspace or any Execute call.
            if (_manager == null)
            {
               // The manager reads its user settings (UseBreaking and the rest) from this
               // instance, so settings the host makes on the exported debugger reach it.
               _manager = new DebuggerManager(ConfigLoader.SettingsManager,
                                              this);

               // The shared host is pointed at this manager.
               DebuggerManager.PSHost.DebuggerManager = _manager;

               // Completion goes through UpdateSettings rather than straight to OnScriptCompleted,
               // so settings are saved before the gate reopens and listeners hear of it.
               _manager.ScriptCompleted += new EventHandler(UpdateSettings);
               _manager.ScriptFailed += new EventHandler<PipelineStateInfoEventArgs>(ManagerScriptFailed);
               _manager.ScriptSuspended += new EventHandler<TypedEventArgs<SEPosition>>(ManagerScriptSuspended);
               _manager.ScriptResumed += new EventHandler<TypedEventArgs<SEPosition>>(ManagerScriptResumed);
               _manager.ScriptStarted += new EventHandler(ManagerScriptStarted);

               // Host output reaches the Write, WriteError and related events through
               // HostCallback.
               _manager.HostCallBack += HostCallback;
            }
            return _manager;
         }
      }

      public IScriptEditor CurrentEditor
      {
         // The as casts mean a control that is not a PsControlWrapper reads as null, and setting
         // such an editor stores null.
         get { return this.Debugger.CurrentPSControl as PsControlWrapper; }
         set { this.Debugger.CurrentPSControl = value as PsControlWrapper; }
      }
      #endregion

      /// <summary>
      /// Supplied by composition; the Debugger getter reads its SettingsManager, so it must be set
      /// before the first access.
      /// </summary>
      [System.ComponentModel.Composition.Import]
      internal ConfigLoader ConfigLoader { get; set; }

      #region IDebuggerUserSettings Members

      void OnActivateEditor(IScriptEditor editor, bool isNew)
      {
         if (ActivateEditor != null)
            ActivateEditor(this, new EventArgs<IScriptEditor, bool>(editor, isNew));
      }
      public void SetVariable(string name, object obj)
      {
         // Consumes the gate signal like a run does; it is given back because UpdateSettings
         // ends in OnScriptCompleted, which calls Set, or here if setting the variable throws. If
         // UpdateSettings throws first, the gate stays closed and every later Execute or
         // SetVariable blocks.
         _debugWait.WaitOne();

         try
         {
            // If Shell is null, the resulting exception takes the catch path, which reopens the
            // gate.
            Debugger.Shell.Runspace.SessionStateProxy.SetVariable(name, obj);
         }
         catch
         {
            _debugWait.Set();
            throw;
         }

         // After a successful set, listeners also receive ScriptCompleted, because UpdateSettings
         // raises it.
         UpdateSettings(null, null);
      }
      public bool DebugInNewRunspace { get; set; }
      public bool IsIgnoreSignature { get; set; }
      public bool LoadProfiles { get; set; }
      public bool STAMode { get; set; }
      public bool UseBreaking { get; set; }
      void ManagerScriptStarted(object sender, System.EventArgs e)
      {
         OnScriptStarted();
      }
      void ManagerScriptResumed(object sender, TypedEventArgs<SEPosition> e)
      {
         OnScriptResumed();
      }
      void ManagerScriptSuspended(object sender, TypedEventArgs<SEPosition> e)
      {
         // The host is asked to show the editor being debugged; it is not a new one.
         OnActivateEditor(CurrentEditor, false);
         // The manager's SEPosition is wrapped in a ScriptPosition for the IScriptPosition
         // contract.
         OnScriptSuspended(new ScriptPosition(e.Value));
      }
      void ManagerScriptFailed(object sender, PipelineStateInfoEventArgs e)
      {
         this.OnScriptFailed(new PipelineStateInfo(e));
      }
      #endregion
      #region IDebugger Members
      public void UpdateSettings(object sender, System.EventArgs e)
      {
         // With no shell, nothing is saved, but OnScriptCompleted still runs, so the gate is
         // always reopened here.
         if (Debugger.Shell != null)
         {
            var param = new ScriptParameters
                           {NewThread = false, Nested = false};
            var modules = Debugger.Shell.GetModulesSnapins(false, param);

            // The lock is static, so saves and re-imports are serialized across every instance.
            lock (locker)
            {
               // Matching ignores case, and only the first module with that name is dropped before
               // the list is saved.
               var module = modules.FirstOrDefault((m) => m.Name.Equals("PowerGuiVsx.Module", StringComparison.InvariantCultureIgnoreCase));
               if (module != null)
                  modules.Remove(module);

               // Every loaded entry goes to the loaded-snapins setting, while only those of type
               // Module go to the additional-snapins setting.
               ConfigUtils.PutLoadedSnapins(SettingsManager.ConsoleSettings.Settings, modules);
               ConfigUtils.PutAdditionalSnapins(SettingsManager.ConsoleSettings.Settings, modules.Where(x => x.Type == SnapinType.Module));
               // Only the shell part of the console settings is written.
               SettingsManager.ConsoleSettings.Settings.SavePart(SettingsManager.ID_SHELLPART);

               CmdLetImporter.ImportCommands(Debugger.Shell, SettingsManager.ConsoleSettings.Settings);
               // re-init intellisense for debugger, because all modules and snapins have been reloaded
               PSSyntaxEditorControl.InitializeProviderISense(Debugger.Shell, Debugger);
            }
         }

         OnScriptCompleted();
      }
      void HostCallback(object sender, HostCallbackParameter param)
      {
         // Only Write is acted on; every other callback type falls through and is ignored.
         switch (param.Type)
         {
            case HostCallbackParameterTypeEnum.Write:
               // A Write callback must carry a HostWriteCallbackParameter, or this cast throws
               // InvalidCastException.
               this.HostWriteCallback((HostWriteCallbackParameter)param);
                  break;
            case HostCallbackParameterTypeEnum.HostExit:
                  break;
            case HostCallbackParameterTypeEnum.Continue:
                  break;
            case HostCallbackParameterTypeEnum.CompletePipeline:
                  break;
            case HostCallbackParameterTypeEnum.CreateDebugger:
                  break;
            case HostCallbackParameterTypeEnum.WriteLine:
                  break;
            case HostCallbackParameterTypeEnum.Prompt:
                  break;
            case HostCallbackParameterTypeEnum.Write2:
                  break;
         }
      }
      void HostWriteCallback(HostWriteCallbackParameter param)
      {
         if (param == null)
            throw new ArgumentNullException();

         switch (param.WriteType)
         {
            // Line and plain writes both go to the Write event with the message passed through
            // unchanged, so any line break is left to listeners.
            case HostWriteTypeEnum.WriteLine:
            case HostWriteTypeEnum.WriteLine2:
               this.OnWrite(param.Message);
               break;
            case HostWriteTypeEnum.Write:
            case HostWriteTypeEnum.Write2:
               this.OnWrite(param.Message);
                  break;
            case HostWriteTypeEnum.WriteDebug:
               this.OnWriteDebug(param.Message);
                  break;
            case HostWriteTypeEnum.WriteError:
               this.OnWriteError(param.Message);
                  break;
            case HostWriteTypeEnum.WriteVerbose:
               this.OnWriteVerbose(param.Message);
                  break;
            case HostWriteTypeEnum.WriteWarning:
               this.OnWriteWarning(param.Message);
                  break;
            case HostWriteTypeEnum.Progress:
               // Only the activity id, activity and status description are copied; the new record
               // keeps its own defaults for the other progress fields.
               var progr = new System.Management.Automation.ProgressRecord(param.Record.ActivityId, param.Record.Activity, param.Record.StatusDescription);
               this.OnWriteProgress(progr);
                  break;
         }
      }

      /// <summary>
      /// After a run starts, the gate stays closed until OnScriptCompleted, so a second call blocks
      /// until the first run completes.
      /// </summary>
      public void Execute()
      {
         _debugWait.WaitOne();
         try
         {
            // A null CurrentPSControl throws here, and the catch reopens the gate.
            var provider = new ScriptProvider {ScriptName = Debugger.CurrentPSControl.Filename};

            Debugger.Execute(provider, RunScriptMode.Execute);
         }
         catch
         {
            // A run that does not start raises no ScriptCompleted, so the gate is given back here.
            _debugWait.Set();
            throw;
         }
      }
      public void ExecuteNoDebug()
      {
         _debugWait.WaitOne();
         try
         {
            var provider = new ScriptProvider {ScriptName = Debugger.CurrentPSControl.Filename};
            // Same gating as Execute, but the manager is asked for RunScriptMode.Run instead of
            // Execute.
            Debugger.Execute(provider, RunScriptMode.Run);
         }
         catch
         {
            _debugWait.Set();
            throw;
         }
      }
      public void Execute(string fileName)
      {
         _debugWait.WaitOne();
         try
         {
            // Runs the given file instead of the current editor's file.
            var provider = new ScriptProvider {ScriptName = fileName};
            Debugger.Execute(provider, RunScriptMode.Execute);
         }
         catch
         {
            _debugWait.Set();
            throw;
         }
      }
      public void ExecuteText(string script)
      {
         _debugWait.WaitOne();
         try
         {
            // The provider carries script text rather than a file name.
            var provider = new ScriptProvider { Script = script };
            Debugger.Execute(provider, RunScriptMode.Execute);
         }
         catch
         {
            _debugWait.Set();
            throw;
         }
      }
      public void Break()
      {
         // Does nothing unless debugging is enabled and a script is running; the gate is not
         // touched.
         if (Debugger.DebugEnabled && Debugger.State == ShellExecutingState.Running)
            Debugger.BreakDebug();
      }
      public void Stop()
      {
         // Only a running script is stopped; in other states the call does nothing.
         if(Debugger.State == ShellExecutingState.Running)
         Debugger.StopDebug();
      }
      #endregion

      #region IDebugger Members
      public event EventHandler ScriptStarted;
      public event EventHandler ScriptCompleted;
      public event EventHandler<EventArgs<IPipelineStateInfo>> ScriptFailed;
      public event EventHandler<EventArgs<IScriptPosition>> ScriptSuspended;
      public event EventHandler ScriptResumed;
      public event EventHandler<EventArgs<IScriptEditor, bool>> ActivateEditor;
      public event EventHandler<EventArgs<string>> Write;
      public event EventHandler<EventArgs<string>> WriteWarning;
      public event EventHandler<EventArgs<string>> WriteError;
      public event EventHandler<EventArgs<string>> WriteVerbose;
      public event EventHandler<EventArgs<string>> WriteDebug;
      public event EventHandler<EventArgs<System.Management.Automation.ProgressRecord>> WriteProgress;
      public System.Management.Automation.Runspaces.Runspace Runspace
      {
         // Throws if the manager has no shell yet.
         get { return Debugger.Shell.Runspace; }
      }
      #endregion
      void OnScriptStarted()
      {
         // Handlers run synchronously on whichever thread raised the manager's event.
         if (ScriptStarted != null)
            ScriptStarted(this, new System.EventArgs());
      }
      void OnScriptCompleted()
      {
         // The gate is set before listeners run, so a ScriptCompleted handler that starts another
         // run does not block on its own gate.
         _debugWait.Set();
         if (ScriptCompleted != null)
            ScriptCompleted(this, new System.EventArgs());
      }
      void OnScriptResumed()
      {
         if (ScriptResumed != null)
            ScriptResumed(this, new System.EventArgs());
      }
      void OnWrite(string message)
      {
         if (Write != null)
            Write(this, new EventArgs<string>(message));
      }
      void OnWriteWarning(string message)
      {
         if (WriteWarning != null)
            WriteWarning(this, new EventArgs<string>(message));
      }
      void OnWriteVerbose(string message)
      {
         if (WriteVerbose != null)
            WriteVerbose(this, new EventArgs<string>(message));
      }
      void OnWriteDebug(string message)
      {
         if (WriteDebug != null)
            WriteDebug(this, new EventArgs<string>(message));
      }
      void OnWriteError(string message)
      {
         if (WriteError != null)
            WriteError(this, new EventArgs<string>(message));
      }
      void OnWriteProgress(System.Management.Automation.ProgressRecord message)
      {
         if (WriteProgress != null)
            WriteProgress(this, new EventArgs<System.Management.Automation.ProgressRecord>(message));
      }
      void OnScriptFailed(IPipelineStateInfo stateInfo)
      {
         if (ScriptFailed != null)
            ScriptFailed(this, new EventArgs<IPipelineStateInfo>(stateInfo));
      }
      void OnScriptSuspended(IScriptPosition position)
      {
         if (ScriptSuspended != null)
            ScriptSuspended(this, new EventArgs<IScriptPosition>(position));
      }

      /// <summary>
      /// Static, so one lock guards UpdateSettings for all instances.
      /// </summary>
      private static object locker = new object();
   }
}
