/*
 * Checks the debugger's run lifecycle through the events AddOn records: the order of stream writes
 * for each way of starting, failure details, breakpoints and Break, Stop, runs queued behind a
 * running one, variables, and saving loaded modules. Each test runs its scripts through AddOn.Run,
 * which waits for completion while pumping messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using PowerGui.AddOn.Impl;
using PowerGui.AddOn.Interfaces;
using Xunit;

namespace Tests
{
    public class DebuggerTests
    {
        /// <summary>
        /// One line for each output stream, including progress, so a run reports each kind of write
        /// once.
        /// </summary>
        private const string Writes = "Write-Output out\nWrite-Host host -ForegroundColor Red\nWrite-Warning wrn\nWrite-Error err\nWrite-Verbose vrb\nWrite-Debug dbg\nWrite-Progress Copying \"Half done\"";

        [Theory]
        [InlineData("Execute")]
        [InlineData("ExecuteNoDebug")]
        [InlineData("ExecuteFile")]
        [InlineData("ExecuteText")]
        public void RunReportsItsWritesInOrder(string how)
        {
            using (var addOn = new AddOn())
            {
                string path = addOn.Open(Writes);
                // Execute and ExecuteNoDebug run the script open in the current editor,
                // ExecuteFile runs the saved path, and ExecuteText runs the text without the
                // editor.
                Action start = how == "Execute" ? addOn.Debugger.Execute : how == "ExecuteNoDebug" ? addOn.Debugger.ExecuteNoDebug
                    : how == "ExecuteFile" ? () => addOn.Debugger.Execute(path) : (Action)(() => addOn.Debugger.ExecuteText(Writes));

                // Write-Host is reported as a plain Write, and a run that writes to the error
                // stream still completes rather than failing.
                Assert.Equal(new[] { "Started", "Write:out", "Write:host", "Warning:wrn", "Error:err", "Verbose:vrb", "Debug:dbg", "Progress:Copying/Half done", "Completed" },
                    addOn.Run(start));
            }
        }

        [Fact]
        public void ThrowFailsTheRunWithItsStateInfo()
        {
            using (var addOn = new AddOn())
            {
                string path = addOn.Open("Write-Output before\n  throw \"Bad input\"\nWrite-Output after");
                IPipelineStateInfo info = null;
                addOn.Debugger.ScriptFailed += (s, e) => info = e.Value;

                // A failed run still ends with Completed, and the line after the throw never runs.
                Assert.Equal(new[] { "Started", "Write:before", "Failed:Bad input", "Completed" }, addOn.Run(addOn.Debugger.Execute));
                Assert.Equal(path, info.ScriptFileName);
                Assert.Equal(2, info.LineNumber);
                Assert.Equal(3, info.OffsetInLine);
                Assert.Equal("throw \"Bad input\"", info.Source);
                Assert.Contains("line 2", info.StackTrace);
                Assert.True(info.StopExecutionError);
            }
        }

        [Fact]
        public void BreakpointSetWithF9SuspendsOnlyDebugRunsThatUseBreaking()
        {
            using (var addOn = new AddOn())
            {
                string path = addOn.Open("Write-Output one\n  Write-Output two");
                IScriptPosition position = null;
                addOn.Debugger.ScriptSuspended += (s, e) => position = e.Value;
                addOn.Editor.Caret.Offset = 20;
                AddOn.Press(addOn.Editor, Keys.F9);

                // Suspending first activates the current editor, then reports the line; resuming
                // continues with the rest.
                Assert.Equal(new[] { "Started", "Write:one", "Activate:True,False", "Suspended:2", "Resumed", "Write:two", "Completed" }, addOn.Run(addOn.Debugger.Execute));
                Assert.Equal(new object[] { path, 2, 3, 17 }, new object[] { position.FileName, position.Line, position.Column, position.Offset });
                // A run without debugging ignores the breakpoint.
                Assert.DoesNotContain("Resumed", addOn.Run(addOn.Debugger.ExecuteNoDebug));
                ((PowerShellDebugger)addOn.Debugger).UseBreaking = false;
                Assert.DoesNotContain("Resumed", addOn.Run(addOn.Debugger.Execute));
                ((PowerShellDebugger)addOn.Debugger).UseBreaking = true;
                // A second F9 on the same line removes the breakpoint, so this Execute is not
                // suspended either.
                AddOn.Press(addOn.Editor, Keys.F9);
                Assert.DoesNotContain("Resumed", addOn.Run(addOn.Debugger.Execute));
            }
        }

        [Fact]
        public void BreakSuspendsAtTheNextLineAndStopEndsASleepingRun()
        {
            using (var addOn = new AddOn())
            {
                // Break and Stop with nothing running must not throw or affect the next run.
                addOn.Debugger.Break();
                addOn.Debugger.Stop();
                addOn.Open("Start-Sleep 0.5\nWrite-Output after");
                var run = addOn.Run(addOn.Debugger.Execute, () => { Thread.Sleep(200); addOn.Debugger.Break(); });
                Assert.Equal(new[] { "Started", "Activate:True,False", "Suspended:2", "Resumed", "Write:after", "Completed" }, run);

                addOn.Open("Start-Sleep 30\nWrite-Output never");
                // Stop during the sleep ends the run with Completed and no Failed, and "never" is
                // not written.
                Assert.Equal(new[] { "Started", "Completed" }, addOn.Run(addOn.Debugger.Execute, addOn.Debugger.Stop));
            }
        }

        [Fact]
        public void NextRunWaitsForTheRunBeforeIt()
        {
            using (var addOn = new AddOn())
            {
                addOn.Debugger.CurrentEditor = null;
                // With no current editor, Execute has no script to run and throws.
                Assert.Throws<NullReferenceException>(() => addOn.Debugger.Execute());
                new Thread(() => addOn.Debugger.ExecuteText("Write-Output next")) { IsBackground = true }.Start();
                AddOn.Pump(() => addOn.Events.Contains("Completed"));
                addOn.Open("Start-Sleep 0.5");
                bool returned = false;
                // Started while the sleeping run is going; after 200 ms its ExecuteText has still
                // not returned, so it waits for that run to finish.
                var second = new Thread(() => { addOn.Debugger.ExecuteText("Write-Output second"); returned = true; });
                addOn.Run(addOn.Debugger.Execute, () => { second.Start(); Thread.Sleep(200); Assert.False(returned); });
                AddOn.Pump(() => addOn.Events.Contains("Write:second") && addOn.Events.Last() == "Completed");

                // Run cleared the events of the background run, leaving the sleeping run followed
                // by the queued one.
                Assert.Equal(new[] { "Started", "Completed", "Started", "Write:second", "Completed" }, addOn.Events);
            }
        }

        [Fact]
        public void VariableSetIsReadByALaterRun()
        {
            using (var addOn = new AddOn())
            {
                Assert.Throws<ArgumentNullException>(() => addOn.Debugger.SetVariable(null, "World"));
                // Set from another thread, which must return within 15 seconds.
                var set = new Thread(() => addOn.Debugger.SetVariable("name", "World"));
                set.Start();
                Assert.True(set.Join(15000));

                Assert.Contains("Write:Hello World", addOn.Run(() => addOn.Debugger.ExecuteText("Write-Output Hello $name")));
                // The value stays in the runspace's session state after the run.
                Assert.Equal("World", addOn.Debugger.Runspace.SessionStateProxy.GetVariable("name"));
            }
        }

        [Fact]
        public void ModulesAndSnapinsAreSavedButNotTheAddOnsOwnModule()
        {
            using (var addOn = new AddOn())
            {
                // PowerGuiVsx.Module is the add-on's own module and must not be saved.
                addOn.Run(() => addOn.Debugger.ExecuteText("Import-Module Site.Module\nImport-Module PowerGuiVsx.Module\nAdd-PSSnapin Site.Snapin"));

                var shell = XDocument.Load(addOn.ConfigPath).Root.Element("Shell");
                // Loaded lists the module and snapin, while Additional here holds only the module.
                Assert.Equal(new[] { "Site.Module", "Site.Snapin" }, shell.Elements("Loaded").Select(e => (string)e.Attribute("Name")));
                Assert.Equal(new[] { "Site.Module" }, shell.Elements("Additional").Select(e => (string)e.Attribute("Name")));
            }
        }
    }
}
