/*
 * Stand-in for the host's object-markup library (namespace AppSharp.XAML: attributes the host's
 * editor and serializer read, type defaults) and its controls library (namespace gxdotnet: the
 * wizard dialog and the RTF-to-text converter).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using SaxdaAPI;

namespace AppSharp.XAML
{
    /// <summary>A component the host builds from its markup.</summary>
    public interface IXAMLItem
    {
        /// <summary>Called by the host once the item's members are set; the provider serves the IQueryEngineHost.</summary>
        void FinishedSetup(IServiceProvider host);
    }

    public static class Compiler
    {
        /// <summary>The CLR default of t: null for reference types.</summary>
        public static object GetDefaultForType(Type t)
        {
            return t.IsValueType ? Activator.CreateInstance(t) : null;
        }
    }

    /// <summary>The host's serializer skips this property.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyNonSerializedAttribute : Attribute
    {
    }

    /// <summary>The host replaces the value with its localized text.</summary>
    public class XamlLocalizableAttribute : Attribute
    {
    }
}

namespace gxdotnet
{
    /// <summary>A modal wizard: pages of a title, a text and an optional control, shown in order.</summary>
    public class WizardCtl
    {
        /// <summary>When set, Start returns it without showing anything (unattended runs).</summary>
        public static DialogResult? AutoAnswer;

        class Page
        {
            public string Title, Text;
            public Control Extra;
        }

        readonly List<Page> pages = new List<Page>();
        string caption;

        public void Init(string title, PictureLibrary pictures, string imageName)
        {
            caption = title;
        }

        public void AddPage(string name, string title, string text)
        {
            AddPage(name, title, text, null);
        }

        public void AddPage(string name, string title, string text, Control extra)
        {
            pages.Add(new Page { Title = title, Text = text, Extra = extra });
        }

        /// <summary>OK after the last page's Finish, Cancel when the user cancels.</summary>
        public DialogResult Start(IWin32Window owner)
        {
            if (AutoAnswer != null)
                return AutoAnswer.Value;
            using (Form form = new Form { Text = caption, Width = 480, Height = 340, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent })
            {
                Label heading = new Label { Dock = DockStyle.Top, Height = 30 };
                heading.Font = new Font(heading.Font, FontStyle.Bold);
                Label body = new Label { Dock = DockStyle.Fill };
                Panel extra = new Panel { Dock = DockStyle.Bottom, Height = 40 };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                Button next = new Button();
                buttons.Controls.AddRange(new Control[] { cancel, next });
                // The Fill control goes first: docking lays out the last added control first.
                form.Controls.AddRange(new Control[] { body, extra, buttons, heading });
                form.CancelButton = cancel;

                int page = -1;
                Action showNext = () =>
                {
                    Page p = pages[++page];
                    heading.Text = p.Title;
                    body.Text = p.Text;
                    extra.Controls.Clear();
                    if (p.Extra != null)
                        extra.Controls.Add(p.Extra);
                    next.Text = page == pages.Count - 1 ? "Finish" : "Next >";
                };
                next.Click += delegate
                {
                    if (page == pages.Count - 1)
                        form.DialogResult = DialogResult.OK;
                    else
                        showNext();
                };
                showNext();
                return form.ShowDialog(owner);
            }
        }
    }
}

namespace gxdotnet.Rtf
{
    public class RtfProcessor
    {
        /// <summary>Destinations whose groups hold no document text.</summary>
        static readonly HashSet<string> skipped = new HashSet<string> { "fonttbl", "colortbl", "stylesheet", "info", "pict", "object",
            "header", "footer", "listtable", "listoverridetable", "generator", "rsidtbl", "themedata", "latentstyles", "datastore" };

        /// <summary>
        /// The plain text of rtf: control words and hidden groups are dropped, \par and \line become
        /// line breaks and \tab a tab. Text that is not RTF is returned as it is.
        /// </summary>
        public string FromRtf(string rtf, bool keepFormatting)
        {
            if (rtf == null || !rtf.StartsWith("{\\rtf"))
                return rtf;
            StringBuilder sb = new StringBuilder();
            Stack<bool> outer = new Stack<bool>();
            bool skip = false;
            int ignoreNext = 0; // characters standing in for the last \u character
            for (int i = 0; i < rtf.Length; i++)
            {
                char c = rtf[i];
                if (c == '{')
                    outer.Push(skip);
                else if (c == '}')
                    skip = outer.Count > 0 && outer.Pop();
                else if (c == '\r' || c == '\n')
                    continue;
                else if (c != '\\' || ++i == rtf.Length)
                    Append(sb, skip, c, ref ignoreNext);
                else if ((c = rtf[i]) == '\\' || c == '{' || c == '}')
                    Append(sb, skip, c, ref ignoreNext);
                else if (c == '*')
                    skip = true;
                else if (c == '\'' && i + 2 < rtf.Length)
                {
                    Append(sb, skip, (char)Convert.ToInt32(rtf.Substring(i + 1, 2), 16), ref ignoreNext);
                    i += 2;
                }
                else if (c == '~')
                    Append(sb, skip, ' ', ref ignoreNext);
                else if (char.IsLetter(c))
                {
                    int start = i;
                    while (i < rtf.Length && char.IsLetter(rtf[i]))
                        i++;
                    string word = rtf.Substring(start, i - start);
                    int numStart = i;
                    if (i < rtf.Length && rtf[i] == '-')
                        i++;
                    while (i < rtf.Length && char.IsDigit(rtf[i]))
                        i++;
                    string num = rtf.Substring(numStart, i - numStart);
                    if (i == rtf.Length || rtf[i] != ' ')
                        i--; // a space ends the control word and is dropped; anything else is text
                    if (skipped.Contains(word))
                        skip = true;
                    else if (word == "par" || word == "line")
                        Append(sb, skip, '\n', ref ignoreNext);
                    else if (word == "tab")
                        Append(sb, skip, '\t', ref ignoreNext);
                    else if (word == "u" && num.Length > 0)
                    {
                        Append(sb, skip, (char)(short)int.Parse(num), ref ignoreNext);
                        ignoreNext = skip ? 0 : 1;
                    }
                }
            }
            return sb.ToString().TrimEnd();
        }

        static void Append(StringBuilder sb, bool skip, char c, ref int ignoreNext)
        {
            if (skip)
                return;
            if (ignoreNext > 0)
                ignoreNext--;
            else
                sb.Append(c);
        }
    }
}
