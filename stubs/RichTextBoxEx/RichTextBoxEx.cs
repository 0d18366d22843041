// STAND-IN: RichTextBoxLinks.RichTextBoxEx, an outside library that no registry here serves, with
// only the member SyroLia calls: a RichTextBox whose InsertLink(text, url) inserts text (given as
// RTF, as LinkAvailableRichTextBox escapes it) shown as a link; clicking it raises LinkClicked with
// the link text "text#url". The links are kept as character ranges, since Mono's RichTextBox has no
// link formatting of its own. Like the Windows control, which copies a font into the native
// control, it keeps its own copy of each SelectionFont: Mono's RichTextBox keeps the Font object
// itself, and SyroLia disposes its fonts right after setting them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RichTextBoxLinks
{
    public class RichTextBoxEx : RichTextBox
    {
        private class Link
        {
            public int Start;
            public int Length;
            public string Text;
            public string Url;
        }

        private readonly List<Link> links = new List<Link>();

        public new Font SelectionFont
        {
            get { return base.SelectionFont; }
            set { base.SelectionFont = value == null ? null : (Font)value.Clone(); }
        }

        /// <summary>選択位置に text (RTF) をリンクとして挿入する</summary>
        public void InsertLink(string text, string hyperlink)
        {
            int start = SelectionStart;
            Color color = SelectionColor;
            Font font = SelectionFont;
            int length = TextLength - SelectionLength;
            SelectedRtf = @"{\rtf1\ansi\uc1 " + text + "}";
            // Mono leaves the caret one character short after SelectedRtf: the end is taken from
            // how much the text grew
            int end = start + TextLength - length;
            Select(start, end - start);
            SelectionColor = Color.Blue;
            SelectionFont = new Font(font, font.Style | FontStyle.Underline);
            links.Add(new Link { Start = start, Length = end - start, Text = Text.Substring(start, end - start), Url = hyperlink });
            Select(end, 0);
            SelectionColor = color;
            SelectionFont = font;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            if (TextLength == 0) {
                links.Clear();
            }
            base.OnTextChanged(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int index = GetCharIndexFromPosition(e.Location);
            Link link = links.FirstOrDefault(l => index >= l.Start && index < l.Start + l.Length);
            if (link != null) {
                OnLinkClicked(new LinkClickedEventArgs(link.Text + "#" + link.Url));
            }
        }
    }
}
