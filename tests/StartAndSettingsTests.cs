/*
 * Checks start-up and settings: the composed parts and loaded script, values from a supplied
 * config reaching the editor and console, and a missing or malformed config file being rewritten.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class StartAndSettingsTests
    {
        [Fact]
        public void ComposesConsoleDebuggerAndEditorWithTheScriptLoaded()
        {
            using (var addOn = new AddOn())
            {
                string path = addOn.Open("Write-Output one\nWrite-Output two");

                // The console shows a prompt as soon as it is composed.
                Assert.StartsWith("PS ", addOn.Output);
                Assert.Same(addOn.Editor, addOn.Debugger.CurrentEditor);
                Assert.Equal(path, addOn.Editor.FileName);
                Assert.Equal("Write-Output one\nWrite-Output two", addOn.Editor.Document.Text);
            }
        }

        [Fact]
        public void ConfigReachesEditorAndConsoleAndLoadedSnapinIsSavedBack()
        {
            // Sets the font size and line numbering, and lists a snapin as loaded.
            string config = "<Settings><Editor FontName=\"Serif\" FontSize=\"13\" LineNumbers=\"false\"/><Shell><Loaded Name=\"Site.Tools\" Type=\"Snapin\"/></Shell></Settings>";
            using (var addOn = new AddOn(config))
            {
                Assert.False(addOn.Editor.LineNumbering);
                Assert.Equal(13f, addOn.Editor.Font.Size);
                Assert.Equal(13f, addOn.Console.Control.Font.Size);
                var shell = XDocument.Load(addOn.ConfigPath).Root.Element("Shell");
                Assert.Equal("Site.Tools", (string)shell.Element("Loaded").Attribute("Name"));
                // After saving, a snapin loaded from the config also appears under Additional.
                Assert.Equal("Site.Tools", (string)shell.Element("Additional").Attribute("Name"));
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<Settings><Editor")]
        public void MissingOrMalformedConfigIsWrittenAnew(string config)
        {
            using (var addOn = new AddOn(config))
            {
                Assert.Equal("Settings", XDocument.Load(addOn.ConfigPath).Root.Name);
                // Line numbering is on by default.
                Assert.True(addOn.Editor.LineNumbering);
            }
        }
    }
}
