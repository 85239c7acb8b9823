// Part of the stand-ins: the modal OK/Cancel form behind the stand-in dialogs (snippet popup,
// parameter prompt, choice prompt, credential prompt).
using System.Drawing;
using System.Windows.Forms;

namespace StandIns
{
    public class OkCancelForm : Form
    {
        protected readonly FlowLayoutPanel Body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

        public OkCancelForm(string caption, string message)
        {
            Text = caption;
            ClientSize = new Size(360, 240);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 34 };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            Controls.Add(Body);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            if (!string.IsNullOrEmpty(message))
                Body.Controls.Add(new Label { Text = message, AutoSize = true });
        }

        protected TextBox AddField(string label, string value)
        {
            Body.Controls.Add(new Label { Text = label, AutoSize = true });
            var box = new TextBox { Text = value, Width = 320 };
            Body.Controls.Add(box);
            return box;
        }

        protected ListBox AddList(object[] items, int selected)
        {
            var list = new ListBox { Width = 320, Height = 120 };
            list.Items.AddRange(items);
            list.SelectedIndex = selected < items.Length ? selected : -1;
            list.DoubleClick += (s, e) => AcceptButton.PerformClick();
            Body.Controls.Add(list);
            return list;
        }
    }
}
