using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;
using RichTextBoxLinks;

namespace com.pelvitia.mc.tool.ui
{
    /// <summary>
    /// リンク付きテキストを表示するリッチテキストボックス
    /// </summary>
    /// <version>0.1.0&\320&2016/01/xx&v0.1.0新規規格</version>
    /// <version>2.0.0&\1130&2016/04/01&チェックリストは結果（失敗種類出力）表示の為のテキストボックスの移行実装を行う&開発案件一覧_No64</version>
    /// <version>2.3.0&\1900&2016/05/11&リンクテキストボックスの移行実装を行う&開発案件一覧_No64</version>
    public class LinkAvailableRichTextBox : RichTextBoxEx
    {
        #region 抜粋実装
        /// <summary>
        /// Greedy first group splits at the last '#', so the anchor text may contain '#' while the
        /// encoded url never does.
        /// </summary>
        private static Regex linktext_regex = new Regex(@"^(.*)#([^#]*)$");
        private static Regex encode_regex = new Regex(@"[\$#]");
        private static Regex decode_regex = new Regex(@"\$([0-9a-fA-F]{2})");
        // - these methods are used to encode (and decode) urls so that they can be inserted inside rtfs
        // - the '#' sign is used to separate anchor text from the url
        // - because it is used to separate, '#' (and the escape character '$') is encoded inside any url

        public static string Encode(string s)
        {
            // Only '$' and '#' are escaped, as '$' plus two lowercase hex digits: "a#b" becomes
            // "a$23b" and "$" becomes "$24".
            return encode_regex.Replace(s, m => string.Format("${0:x2}", (int)m.Value.First()));
        }

        public static string Decode(string s)
        {
            // Reverses Encode by turning every '$' followed by two hex digits back into one
            // character, so "$23" decodes to "#".
            return decode_regex.Replace(s, m => ((char)int.Parse(m.Groups[1].Value, System.Globalization.NumberStyles.HexNumber)).ToString());
        }
        // - convert the link text format of the linkAvailableRichTextBox into text and url
        public static void ParseLinkText(string linktext, out string text, out string url)
        {
            Match match = linktext_regex.Match(linktext);
            if (!match.Success)
                throw new ArgumentException("LinkAvailableRichTextBoxのLinkText形式ではありません。", linktext);
            text = match.Groups[1].Value;
            url = Decode(match.Groups[2].Value);
        }
        // - override the SelectedText property so that text and links are correctly handled
        public new string SelectedText
        {
            get
            {
                return base.SelectedText;
            }
            set
            {
                // Matches [[text|url]]; neither part may be empty or contain '|' or ']'.
                var linkPattern = new Regex(@"\[\[([^\|\]]+)\|([^\|\]]+)\]\]");
                string text = value;
                int start = 0;
                Color origColor = this.SelectionColor;
                while (true)
                {
                    var match = linkPattern.Match(text, start);
                    if (!match.Success)
                    {
                        this.SelectionColor = origColor;
                        base.SelectedText = text.Substring(start);
                        break;
                    }

                    // Plain text between links is written in the colour captured before any link
                    // was inserted, since inserting a link can change the selection colour.
                    this.SelectionColor = origColor;
                    base.SelectedText = text.Substring(start, match.Index - start);
                    // Resume searching after the whole match so the same link is never inserted
                    // twice.
                    start = match.Index + match.Length;
                    var linkText = match.Groups[1].Value;
                    var linkUrl = Encode(match.Groups[2].Value);

                    StringBuilder sb = new StringBuilder();
                    foreach (var c in linkText)
                    {
                        sb.Append(@"\u" + (int)c + @"\'5f");
                    }

                    base.InsertLink(sb.ToString(), linkUrl);
                }
            }
        }
        #endregion
    }
}
