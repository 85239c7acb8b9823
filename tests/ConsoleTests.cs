/*
 * Checks the console pane: how script output is shown and coloured, running a typed command,
 * matching the host buffer width to the control, and answering the host's prompts through dialogs.
 * Each test composes its own AddOn and reads the output box text or the recorded debugger events.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Quest.PowerGUI.ScriptEditor.Shared;
using Quest.PowerGUI.ScriptEditor.Shared.Debugger;
using Xunit;

namespace Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void ScriptWritesAppearAsTheWindowShowsThem()
        {
            using (var addOn = new AddOn())
            {
                // Clear-Host comes after "gone", so that line must not survive in the output.
                addOn.Run(() => addOn.Debugger.ExecuteText("Write-Output gone\nClear-Host\nWrite-Output out\nWrite-Host host -ForegroundColor Red\nWrite-Error err\nWrite-Debug dbg\nWrite-Verbose vrb\nWrite-Warning wrn"));

                // The prompt's path varies, so the last line is taken as it is and only its "PS "
                // start is checked.
                string prompt = addOn.Output.Split('\n').Last();
                Assert.StartsWith("PS ", prompt);
                // Debug, verbose and warning lines carry a prefix, while Write-Host and error text
                // appear bare.
                Assert.Equal("out\nhost\nerr\nDebug: dbg\nVerbose: vrb\nWarning: wrn\n" + prompt, addOn.Output);
                var output = AddOn.All(addOn.Console.Control).OfType<RichTextBox>().Single();
                // "out\n" takes offsets 0 to 3, so offsets 4 to 7 are "host", which must be red.
                output.Select(4, 4);
                Assert.Equal(Color.Red.ToArgb(), output.SelectionColor.ToArgb());
            }
        }

        [Fact]
        public void TypedCommandRunsAndItsOutputAppears()
        {
            using (var addOn = new AddOn())
            {
                var input = AddOn.All(addOn.Console.Control).OfType<PSSyntaxEditorControl>().Single();
                input.Document.Text = "Write-Output typed";
                // Pressing Enter in the input editor runs its text as a command, which is echoed
                // after the prompt.
                addOn.Run(() => AddOn.Press(input, Keys.Enter));

                Assert.Matches("^PS .*> Write-Output typed\ntyped\nPS .*> $", addOn.Output);
            }
        }

        [Fact]
        public void ResizeSetsTheBufferWidthInCharactersAndKeepsTheHeight()
        {
            using (var addOn = new AddOn())
            {
                var rawUI = DebuggerManager.PSHost.UI.RawUI;
                rawUI.BufferSize = new System.Management.Automation.Host.Size(50, 777);
                addOn.Console.Control.Dock = DockStyle.None;
                // Ten M's measure some width w, and w·3/20 is about one and a half characters; at
                // that width the buffer width must stay at 50.
                addOn.Console.Control.Width = TextRenderer.MeasureText("MMMMMMMMMM", addOn.Console.Control.Font).Width * 3 / 20;
                Assert.Equal(50, rawUI.BufferSize.Width);

                addOn.Console.Control.Width = 600;
                // 600 pixels must give a character width in a plausible range, whatever the font,
                // while the height set above stays.
                Assert.InRange(rawUI.BufferSize.Width, 40, 120);
                Assert.Equal(777, rawUI.BufferSize.Height);
            }
        }

        [Fact]
        public void ReadHostShowsTheParameterDialogAndCancelEndsTheRun()
        {
            using (var addOn = new AddOn())
            {
                string shown = null;
                string[] run;
                // Read-Host's prompt default "World" fills the text box; the typed "Ann" becomes
                // the command's output.
                using (AddOn.Answer(f => { var box = AddOn.All(f).OfType<TextBox>().Single(); shown = box.Text; box.Text = "Ann"; f.AcceptButton.PerformClick(); }))
                    run = addOn.Run(() => addOn.Debugger.ExecuteText("Read-Host Name World\nWrite-Output after"));
                Assert.Equal("World", shown);
                Assert.Equal(new[] { "Started", "Write:Ann", "Write:after", "Completed" }, run);

                using (AddOn.Answer(f => f.CancelButton.PerformClick()))
                    run = addOn.Run(() => addOn.Debugger.ExecuteText("Read-Host Name World\nWrite-Output after"));
                Assert.Equal(new[] { "Started", "Completed" }, run);
            }
        }

        [Fact]
        public void ChoiceAndCredentialPromptsHandBackTheAnswers()
        {
            using (var addOn = new AddOn())
            {
                string[] run;
                // Choosing the second entry of the confirm list lets the script carry on to
                // "after" with no error.
                using (AddOn.Answer(f => { AddOn.All(f).OfType<ListBox>().Single().SelectedIndex = 1; f.AcceptButton.PerformClick(); }))
                    run = addOn.Run(() => addOn.Debugger.ExecuteText("Remove-Item temp -Confirm\nWrite-Output after"));
                Assert.Equal(new[] { "Started", "Write:after", "Completed" }, run);

                // The first text box takes the user name, and the run writes back "ann".
                using (AddOn.Answer(f => { AddOn.All(f).OfType<TextBox>().First().Text = "ann"; f.AcceptButton.PerformClick(); }))
                    run = addOn.Run(() => addOn.Debugger.ExecuteText("Get-Credential admin"));
                Assert.Equal(new[] { "Started", "Write:ann", "Completed" }, run);
            }
        }
    }
}
