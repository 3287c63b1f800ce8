/*
 * Stand-in of the host program: shows the component in a window (show, press, check) and answers
 * the modal dialogs the component opens (message boxes, file dialogs, the wizard) from the
 * configured answers. A Windows Forms timer ticks inside every modal loop of the command thread;
 * it answers the topmost modal form once and prints `dialog: <caption>[: <text>] -> <answer>`.
 * An answer is a button's text, yes/ok or no/cancel (the matching button, or else the dialog
 * result), or for a file dialog a file name. Without a matching answer, file dialogs are
 * cancelled and other dialogs get yes/ok.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Host
{
    static class Dialogs
    {
        public static Form Window;
        public static List<KeyValuePair<string, string>> Answers;
        static readonly HashSet<Form> answered = new HashSet<Form>();
        static Timer timer;

        public static void Start(List<KeyValuePair<string, string>> answers)
        {
            Answers = answers;
            timer = new Timer { Interval = 100 };
            timer.Tick += Tick;
            timer.Start();
        }

        static void Tick(object sender, EventArgs e)
        {
            Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible);
            if (f == null)
                return;
            if (!answered.Add(f))
            {
                // The answer did not close it (e.g. a file name the dialog refused).
                f.DialogResult = DialogResult.Cancel;
                return;
            }
            FieldInfo textField = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            string text = textField == null ? null : (string)textField.GetValue(f);
            List<Control> all = Controls(f).ToList();
            Button accept = all.OfType<Button>().FirstOrDefault(b => Is(b, "Save") || Is(b, "Open"));
            ComboBox fileName = all.OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle != ComboBoxStyle.DropDownList);
            bool fileDialog = accept != null && fileName != null;
            string answer = Answers.Where(a => a.Key == "" || f.Text.Contains(a.Key) || text != null && text.Contains(a.Key))
                .Select(a => a.Value).FirstOrDefault() ?? (fileDialog ? "cancel" : "yes");
            Program.Out("dialog: " + f.Text + (text == null ? "" : ": " + text) + " -> " + answer);

            bool yes = Is(answer, "yes") || Is(answer, "ok"), no = Is(answer, "no") || Is(answer, "cancel");
            Button button = all.OfType<Button>().FirstOrDefault(b => Is(b, answer) || yes && (Is(b, "Yes") || Is(b, "OK")) || no && (Is(b, "No") || Is(b, "Cancel")));
            if (button != null)
                button.PerformClick();
            else if (yes || no)
                f.DialogResult = yes ? DialogResult.OK : DialogResult.Cancel;
            else if (fileDialog)
            {
                fileName.Text = answer;
                // Clicked after Tick returns, so a prompt it opens (overwrite?) gets its own Tick.
                f.BeginInvoke(accept.PerformClick);
            }
        }

        static bool Is(Button b, string text)
        {
            return Is(b.Text.Replace("&", ""), text);
        }

        static bool Is(string a, string b)
        {
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        static IEnumerable<Control> Controls(Control c)
        {
            foreach (Control x in c.Controls)
            {
                yield return x;
                foreach (Control y in Controls(x))
                    yield return y;
            }
        }

        static void Open(Control component)
        {
            if (Window != null)
                return;
            Window = new Form { Text = component.GetType().Name, Width = 800, Height = 600 };
            component.Dock = DockStyle.Fill;
            Window.Controls.Add(component);
            Window.Show();
            Application.DoEvents();
        }

        /// <summary>Shows the component in a window (once); prints its buttons and check boxes.</summary>
        public static void Show(Control component)
        {
            Open(component);
            foreach (Control c in Controls(Window))
                if (c is Button || c is CheckBox)
                    Program.Out((c is Button ? "button: " : "check: ") + c.Text.Replace("&", "") + (c is CheckBox ? (((CheckBox)c).Checked ? " on" : " off") : ""));
        }

        static T Find<T>(Control component, string text) where T : Control
        {
            Open(component);
            T found = Controls(Window).OfType<T>().FirstOrDefault(c => Is(c.Text.Replace("&", ""), text));
            if (found == null)
                throw new ApplicationException("No " + typeof(T).Name + " '" + text + "'");
            return found;
        }

        public static void Press(Control component, string text)
        {
            Find<Button>(component, text).PerformClick();
        }

        public static void Check(Control component, string text, bool on)
        {
            Find<CheckBox>(component, text).Checked = on;
        }
    }
}
