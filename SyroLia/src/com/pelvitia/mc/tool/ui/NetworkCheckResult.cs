/*
 * Turns network check results into on-screen text and pass/fail marks for a WinForms tool.
 * Initialize reads a dynamic configuration object into per-application descriptions and enum-keyed
 * message tables, and stores the pass and fail bitmaps. OutputFatalCheckError, OutputAppName and
 * OutputResult read those tables, so Initialize must run before them. OutputResult fills up to
 * three mark/text slots in the order MQTT, STUN, WOL. For WOL it calls SortOutWOLCheckError, which
 * keeps only the causes that no other reported cause outranks and may throw for fatal ones. The
 * error screens and the result text share the same font-size constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows;
using System.Drawing;
using com.pelvitia.mc.tool.core;
using System.Reflection;

using DalraLix;

namespace com.pelvitia.mc.tool.ui
{
    /// <summary>
    /// Holds no state until Initialize is called; the parameterless constructor leaves every table
    /// null.
    /// </summary>
    public class NetworkCheckResult
    {
        /// <summary>
        /// Keys of the config Result section are matched to these members by name, so a section key
        /// must equal one of these identifiers.
        /// </summary>
        private enum IndexResult
        {
            AppNameDescription = 0,
            WOLCheckTypeABResultOK,
            WOLCheckTypeAResultOK,
            WOLCheckTypeBResultOK,
            WOLCheckTypeAResultNG,
            WOLCheckTypeBResultNG,
        }

        public string Version
        {
            get; set;
        }
        public string Copyright
        {
            get; set;
        }

        /// <summary>
        /// Each table is rebuilt in Initialize from the matching config section, with section keys
        /// parsed into the enum type.
        /// </summary>
        private Dictionary<NetworkCheckResult.IndexResult, string> ResultMessage;
        private Dictionary<FatalCheckError, string> FatalCheckErrorMessage;
        private Dictionary<NATType, string> STUNCheckResultMessage;
        private Dictionary<DalraLix.WOLCheckResult, string> WOLCheckTypeAResultMessage;
        private Dictionary<DalraLix.WOLCheckResult, string> WOLCheckTypeBResultMessage;
        private Dictionary<MQTTResult, string> MQTTCheckResultMessage;

        /// <summary>
        /// Keyed by the config's own entry key, not by Application.Name; OutputAppName and
        /// OutputResult index it directly, so an unknown appname throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, Application> Applications;

        /// <summary>
        /// A description stays null when the config entry does not enable that check.
        /// </summary>
        private class Application
        {
            internal string Name;
            internal string CheckWOLDescription;
            internal string CheckSTUNDescription;
            internal string CheckMQTTDescription;
        }
        public NetworkCheckResult()
        {
        }
        /// <summary>
        /// Every failure inside, including the deliberate FatalSystemExceptions thrown by the parse
        /// checks, is logged and rethrown as FatalSystemException(InternalError).
        /// </summary>
        public void Initialize(dynamic config, Bitmap[] result)
        {
            try
            {
                _result_bitmap = result;

                Version asmver = Assembly.GetExecutingAssembly().GetName().Version;
                string configver = config.Version;
                Version = asmver.Major.ToString() + "."
                    + asmver.Minor.ToString() + "."
                    + asmver.Build.ToString() + "."
                    + configver;
                LogManager.Log("Application Version : Ver." + Version);
                Copyright = "Copyright PELVITIA LIMITED 2014,2017 Ver." + Version;

                Applications = new Dictionary<string, Application>();
                foreach (KeyValuePair<string, dynamic> entry in config.Applications)
                {
                    var app = new Application();
                    string appname = entry.Key;
                    dynamic o = entry.Value;
                    app.Name = o.Name.ToString();
                    // The dynamic entry is invoked as CheckWOL(); only when that returns true is
                    // the Description read.
                    if (o.CheckWOL())
                    {
                        app.CheckWOLDescription = o.CheckWOL.Description.ToString();
                    }
                    if (o.CheckSTUN())
                    {
                        app.CheckSTUNDescription = o.CheckSTUN.Description.ToString();
                    }
                    if (o.CheckMQTT())
                    {
                        app.CheckMQTTDescription = o.CheckMQTT.Description.ToString();
                    }

                    // A repeated key makes Dictionary.Add throw, which the catch below turns into
                    // InternalError.
                    Applications.Add(appname, app);
                }

                ResultMessage = new Dictionary<NetworkCheckResult.IndexResult, string>();
                foreach (KeyValuePair<string, dynamic> entry in config.Result)
                {
                    NetworkCheckResult.IndexResult key;
                    // Enum.TryParse is case-sensitive here and also accepts numeric strings, so
                    // "1" maps to the member with value 1. Any other unknown name aborts
                    // initialization.
                    if (!Enum.TryParse(entry.Key, out key))
                    {
                        throw new FatalSystemException(FatalSystemError.InternalError);
                    }
                    ResultMessage.Add(key, entry.Value.ToString());
                }

                FatalCheckErrorMessage = new Dictionary<FatalCheckError, string>();
                foreach (KeyValuePair<string, dynamic> entry in config.FatalCheckError)
                {
                    FatalCheckError error;
                    if (!Enum.TryParse(entry.Key, out error))
                    {
                        throw new FatalSystemException(FatalSystemError.InternalError);
                    }
                    FatalCheckErrorMessage.Add(error, entry.Value.ToString());
                }

                // OutputResult looks up the reported NATType in both branches, so this section
                // needs an entry for UNKNOWN as well as for every NAT type the check can report.
                STUNCheckResultMessage = new Dictionary<NATType, string>();
                foreach (KeyValuePair<string, dynamic> entry in config.STUNCheckResult)
                {
                    NATType nat;
                    if (!Enum.TryParse(entry.Key, out nat))
                    {
                        throw new FatalSystemException(FatalSystemError.InternalError);
                    }
                    STUNCheckResultMessage.Add(nat, entry.Value.ToString());
                }

                // Type A and type B causes share one enum but get separate message tables, so the
                // same cause can be worded differently for each type.
                WOLCheckTypeAResultMessage = new Dictionary<DalraLix.WOLCheckResult, string>();
                foreach (KeyValuePair<string, dynamic> entry in config.WOLCheckTypeAResult)
                {
                    DalraLix.WOLCheckResult wol;
                    if (!Enum.TryParse(entry.Key, out wol))
                    {
                        throw new FatalSystemException(FatalSystemError.InternalError);
                    }
                    WOLCheckTypeAResultMessage.Add(wol, entry.Value.ToString());
                }

                WOLCheckTypeBResultMessage = new Dictionary<DalraLix.WOLCheckResult, string>();
                foreach (KeyValuePair<string, dynamic> entry in config.WOLCheckTypeBResult)
                {
                    DalraLix.WOLCheckResult wol;
                    if (!Enum.TryParse(entry.Key, out wol))
                    {
                        throw new FatalSystemException(FatalSystemError.InternalError);
                    }
                    WOLCheckTypeBResultMessage.Add(wol, entry.Value.ToString());
                }

                // OutputResult reads only the OK and CONNECTION_ERROR entries from this table.
                MQTTCheckResultMessage = new Dictionary<MQTTResult, string>();
                foreach (KeyValuePair<string, dynamic> entry in config.MQTTCheckResult)
                {
                    MQTTResult mqtt;
                    if (!Enum.TryParse(entry.Key, out mqtt))
                    {
                        throw new FatalSystemException(FatalSystemError.InternalError);
                    }
                    MQTTCheckResultMessage.Add(mqtt, entry.Value.ToString());
                }
            }
            catch(Exception e)
            {
                LogManager.Log("NetworkCheckResult.Initialize(): 初期化に失敗: " + e);
                // The original exception only reaches the log line above; callers see just
                // InternalError.
                throw new FatalSystemException(FatalSystemError.InternalError);
            }
        }

        // [ WOLチェック結果のエラー原因処理 ] -----

        // 真の根源の原因を抽出するメソッド
        public void SortOutWOLCheckError(List<Error<DalraLix.WOLCheckResult>> ws, out List<DalraLix.WOLCheckResult> error)
        {
            // Duplicate IDs collapse here, so a cause reported several times is judged once.
            HashSet<string> idNames = new HashSet<string>();  // ・idNames => 同じ値を格納できない。
            List<DalraLix.WOLCheckResult> e;

            foreach (DalraLix.Error<DalraLix.WOLCheckResult> wol_r in ws)
            {
                idNames.Add(wol_r.ID.ToString());
            }

            e = new List<DalraLix.WOLCheckResult>();  // =>ツールのエラーを格納するリストを作る。

            // A cause is dropped when its priority_map set names another cause that is also
            // present. Example: with NO_REALWOW_DRIVER and NO_REALWOW_ADAPTER both reported, the
            // driver entry lists NO_REALWOW_ADAPTER and is dropped, while the adapter entry does
            // not list the driver and is kept.
            foreach (string idName in idNames)
            {
                bool superseded = false;
                foreach (string otherName in idNames)
                {
                    if (idName == otherName) continue;
                    // Every reported ID name must be a key of priority_map, otherwise the indexer
                    // throws KeyNotFoundException.
                    if (priority_map[idName].Contains(otherName))
                    {
                        superseded = true;
                        break;
                    }
                }
                if (superseded) continue;
                DalraLix.WOLCheckResult r;
                // The surviving string is parsed back into the enum; a name that round-trips
                // through ToString always parses.
                if (!Enum.TryParse(idName, out r)) throw new FatalSystemException(FatalSystemError.InternalError);
                // A surviving fatal cause aborts the whole method instead of being returned.
                // ADAPTER_NOT_FOUND has an empty priority set, so it always survives and always
                // throws when present.
                if (fatalcheckerror_map.ContainsKey(idName)) throw new FatalCheckException(fatalcheckerror_map[idName]);
                e.Add(r);
            }
            // The result follows HashSet enumeration order, which need not match the order of ws.
            // When two fatal causes survive, which one is thrown also depends on that order.
            error = e;  // error=エラー
        }

        // [ 結果表示 ] -----

        // アプリケーションエラー結果を表示するメソッド
        public void OutputFatalSystemError(FatalSystemError e, LinkAvailableRichTextBox text)
        {
            // Uses only the fixed text from GetInternalMessageForFatalSystemError and no config
            // table, so it can still show a message when Initialize has failed.
            text.Clear();
            text.LanguageOption = RichTextBoxLanguageOptions.UIFonts;

            // messageに、エラー結果を書く
            var message = GetInternalMessageForFatalSystemError(e);

            // Set the font for the output of error results.
            var family = text.SelectionFont;
            // The bold font keeps the current selection's family and style and only changes size
            // and weight.
            using (Font font = new Font(family.FontFamily, EXPLANATION_SIZE, family.Style | FontStyle.Bold))
            {
                text.SelectionFont = font;
                text.SelectionColor = Color.Black;
                text.SelectedText = message + "\r\n";   // アプリケーションエラーの表示
            }
        }

        // ツールエラー結果を表示するメソッド
        public void OutputFatalCheckError(FatalCheckError e, LinkAvailableRichTextBox text)
        {
            // Needs Initialize to have run; an error without an entry in the FatalCheckError
            // section throws KeyNotFoundException.
            text.Clear();
            text.LanguageOption = RichTextBoxLanguageOptions.UIFonts;

            // messageに、エラー結果を書く
            var message = FatalCheckErrorMessage[e];

            var family = text.SelectionFont;
            using (Font font = new Font(family.FontFamily, EXPLANATION_SIZE, family.Style | FontStyle.Bold))
            {
                text.SelectionFont = font;
                text.SelectionColor = Color.Black;
                text.SelectedText = message + "\r\n";   // ツールエラーの表示
            }
        }

        // チェックしたアプリケーション名を表示するメソッド
        public void OutputAppName(string appname, Label text)
        {
            // The configured text is a composite format string with the application name as
            // argument {0}. For example, "Result for {0}" with name "Foo" gives "Result for Foo".
            var description = ResultMessage[IndexResult.AppNameDescription]; // Get the format used for output

            // Output applications name
            var name = Applications[appname].Name;
            var s = string.Format(description, name);
            text.Text = s;  // 選択したアプリケーション名
        }

        // チェック結果を表示するメソッド
        public void OutputResult(string appname, NetworkCheck result, PictureBox[] marks, LinkAvailableRichTextBox[] texts)
        {
            // o is the next free display slot. Enabled checks take slots in the order MQTT, STUN,
            // WOL, so with MQTT disabled, STUN goes to slot 0 and WOL to slot 1.
            var o = 0;
            if (result.EnableMQTTCheck)
            {
                marks[o].Visible = true;
                texts[o].Visible = true;
                var desc = Applications[appname].CheckMQTTDescription;
                if (result.MQTTCheckResult)
                {
                    // Index 0 of the bitmaps passed to Initialize is the pass mark and index 1 is
                    // the fail mark.
                    marks[o].Image = _result_bitmap[0];
                    marks[o].Refresh();
                    var ok = MQTTCheckResultMessage[MQTTResult.OK];
                    AppendCheckDescription(texts[o], true, desc, ok);
                    texts[o].Refresh();
                }
                else
                {
                    marks[o].Image = _result_bitmap[1];
                    marks[o].Refresh();
                    // Any MQTT failure is shown with the CONNECTION_ERROR message, whatever the
                    // actual cause.
                    var ng = MQTTCheckResultMessage[MQTTResult.CONNECTION_ERROR];
                    AppendCheckDescription(texts[o], false, desc, ng);
                    texts[o].Refresh();
                }
                o++;
            }
            if (result.EnableSTUNCheck)
            {
                marks[o].Visible = true;
                texts[o].Visible = true;
                var desc = Applications[appname].CheckSTUNDescription;
                // Any NAT type other than UNKNOWN counts as a pass, and its own message is shown.
                if (result.STUNCheckResult != NATType.UNKNOWN)
                {
                    marks[o].Image = _result_bitmap[0];
                    marks[o].Refresh();
                    var ok = STUNCheckResultMessage[result.STUNCheckResult];
                    AppendCheckDescription(texts[o], true, desc, ok);
                    texts[o].Refresh();
                }
                else
                {
                    marks[o].Image = _result_bitmap[1];
                    marks[o].Refresh();
                    var ng = STUNCheckResultMessage[result.STUNCheckResult];
                    AppendCheckDescription(texts[o], false, desc, ng);
                    texts[o].Refresh();
                }
                o++;
            }
            {
                // A disabled WOL check still takes a slot, hidden in the else branch below.
                if (result.EnableWOLCheck)
                {
                    marks[o].Visible = true;
                    texts[o].Visible = true;
                    var desc = Applications[appname].CheckWOLDescription;
                    // Only when both types pass is a single combined OK line shown.
                    if (result.WOLCheckTypeAResult && result.WOLCheckTypeBResult)
                    {
                        marks[o].Image = _result_bitmap[0];
                        marks[o].Refresh();
                        var ok = ResultMessage[IndexResult.WOLCheckTypeABResultOK];
                        AppendCheckDescription(texts[o], true, desc, ok);
                        texts[o].Refresh();
                    }
                    else if (result.WOLCheckTypeAResult)
                    {
                        // One passing type is enough for the pass mark; the failing type's causes
                        // are listed in red beneath it.
                        marks[o].Image = _result_bitmap[0];
                        marks[o].Refresh();

                        List<DalraLix.WOLCheckResult> error;
                        // SortOutWOLCheckError can throw FatalCheckException here, which leaves
                        // OutputResult with earlier slots already updated.
                        SortOutWOLCheckError(result.WOLCheckTypeBError, out error);
                        string[] ok = { ResultMessage[IndexResult.WOLCheckTypeAResultOK] };
                        // Layout is the B failure heading at index 0, then one entry per remaining
                        // cause. For example, two causes give a length of 3.
                        string[] ng = new string[error.Count + 1];
                        ng[0] = ResultMessage[IndexResult.WOLCheckTypeBResultNG];
                        for (var l = 0; l < error.Count; ++l)
                        {
                            var m = WOLCheckTypeBResultMessage[error[l]];
                            // Messages configured as empty or "-" leave their slot null, and
                            // AppendCheckDescriptions skips null entries, so those causes are not
                            // shown.
                            if (m == null || m == "" || m == "-") continue;
                            ng[l + 1] = m;
                        }
                        AppendCheckDescriptions(texts[o], desc, ok, ng);
                        texts[o].Refresh();
                    }
                    else if (result.WOLCheckTypeBResult)
                    {
                        marks[o].Image = _result_bitmap[0];
                        marks[o].Refresh();

                        List<DalraLix.WOLCheckResult> error;
                        SortOutWOLCheckError(result.WOLCheckTypeAError, out error);
                        string[] ok = { ResultMessage[IndexResult.WOLCheckTypeBResultOK] };
                        string[] ng = new string[error.Count + 1];
                        ng[0] = ResultMessage[IndexResult.WOLCheckTypeAResultNG];
                        for (var l = 0; l < error.Count; ++l)
                        {
                            var m = WOLCheckTypeAResultMessage[error[l]];
                            if (m == null || m == "" || m == "-") continue;
                            ng[l + 1] = m;
                        }
                        AppendCheckDescriptions(texts[o], desc, ok, ng);
                        texts[o].Refresh();
                    }
                    else
                    {
                        // Both types failed, so the fail mark is shown and no blue OK lines are
                        // written.
                        marks[o].Image = _result_bitmap[1];
                        marks[o].Refresh();

                        List<DalraLix.WOLCheckResult> typea_error;
                        SortOutWOLCheckError(result.WOLCheckTypeAError, out typea_error);
                        List<DalraLix.WOLCheckResult> typeb_error;
                        SortOutWOLCheckError(result.WOLCheckTypeBError, out typeb_error);

                        string[] ok = { };
                        // Two headings plus every cause of both types. With 2 type A causes and 1
                        // type B cause the length is 5: A heading at 0, A causes at 1 and 2, B
                        // heading at 3, B cause at 4.
                        string[] ng = new string[typea_error.Count + typeb_error.Count + 2];
                        ng[0] = ResultMessage[IndexResult.WOLCheckTypeAResultNG];
                        for (var l = 0; l < typea_error.Count; ++l)
                        {
                            var m = WOLCheckTypeAResultMessage[typea_error[l]];
                            if (m == null || m == "" || m == "-") continue;
                            ng[l + 1] = m;
                        }
                        ng[typea_error.Count + 1] = ResultMessage[IndexResult.WOLCheckTypeBResultNG];
                        for (var l = 0; l < typeb_error.Count; ++l)
                        {
                            var m = WOLCheckTypeBResultMessage[typeb_error[l]];
                            if (m == null || m == "" || m == "-") continue;
                            // Type B entries start right after the B heading, at typea_error.Count
                            // + 2.
                            ng[typea_error.Count + 2 + l] = m;
                        }
                        AppendCheckDescriptions(texts[o], desc, ok, ng);
                        texts[o].Refresh();
                    }
                    o++;
                }
                else
                {
                    // Hides the WOL slot but still advances o, so the loop below starts after it.
                    marks[o].Visible = false;
                    texts[o].Visible = false;
                    o++;
                }
            }

            // Control functions for displaying check results
            while (o < 3)
            {
                // Hides every slot up to index 2, so marks and texts need at least three elements
                // even when few checks are enabled.
                marks[o].Visible = false;
                texts[o].Visible = false;
                o++;
            }
        }

        // Functions to display check results in detail
        private void AppendCheckDescriptions(LinkAvailableRichTextBox text, string check_desc, string[] ok_result_descs, string[] ng_result_descs)
        {
            // Rebuilds the box from empty: a bold black heading at size 9, then size 8 lines, blue
            // for OK entries and red for NG entries.
            text.Clear();
            text.LanguageOption = RichTextBoxLanguageOptions.UIFonts;

            // The font family is read after Clear, from the box's current selection font.
            var family = text.SelectionFont;
            using (Font font = new Font(family.FontFamily, EXPLANATION_SIZE, family.Style | FontStyle.Bold))
            {
                text.SelectionFont = font;
                text.SelectionColor = Color.Black;
                text.SelectedText = check_desc + "\r\n";
            }
            using (Font font = new Font(family.FontFamily, RESULT_SIZE, family.Style | FontStyle.Regular))
            {
                foreach (var ok_result_desc in ok_result_descs)
                {
                    if (ok_result_desc == null) continue;

                    // 「・」は日本語文字列の最初にあらわれる特定の一文字であるか
                    if (ok_result_desc.FirstOrDefault() == '・')
                    {
                        // Lines beginning with '・' are indented 40 pixels with a hanging indent of
                        // 50 so that wrapped lines align under the text; other lines start at the
                        // margin.
                        text.SelectionIndent = 40;
                        text.SelectionHangingIndent = 50;
                    }
                    else
                    {
                        text.SelectionIndent = 0;
                        text.SelectionHangingIndent = 0;
                    }

                    text.SelectionFont = font;
                    text.SelectionColor = Color.Blue;       //チェック結果の場合は文字の色は青
                    text.SelectedText = ok_result_desc + "\r\n";   // Output NetworkCheck result
                }
                foreach (var ng_result_desc in ng_result_descs)
                {
                    if (ng_result_desc == null) continue;

                    // 「・」は日本語文字列の最初にあらわれる特定の一文字であるか
                    if (ng_result_desc.FirstOrDefault() == '・')
                    {
                        text.SelectionIndent = 40;      // 40
                        text.SelectionHangingIndent = 50;
                    }
                    else
                    {
                        text.SelectionIndent = 0;
                        text.SelectionHangingIndent = 0;
                    }

                    // This overrides the hanging indent set just above, so every NG line ends with
                    // a hanging indent of COMMON_SIZE (10) whichever branch ran.
                    text.SelectionHangingIndent = COMMON_SIZE;
                    text.SelectionFont = font;
                    text.SelectionColor = Color.Red;        // Output NetworkCheck result
                    text.SelectedText = ng_result_desc + "\r\n";
                }
            }
        }
        /// <summary>
        /// Single-result form of AppendCheckDescriptions: the same heading, then one line colored
        /// by ok, blue for a pass and red for a failure.
        /// </summary>
        private void AppendCheckDescription(LinkAvailableRichTextBox text, bool ok, string check_desc, string result_desc)
        {
            text.Clear();
            text.LanguageOption = RichTextBoxLanguageOptions.UIFonts;

            var family = text.SelectionFont;
            using (Font font = new Font(family.FontFamily, EXPLANATION_SIZE, family.Style | FontStyle.Bold))
            {
                text.SelectionFont = font;
                text.SelectionColor = Color.Black;
                text.SelectedText = check_desc + "\r\n";
            }
            using (Font font = new Font(family.FontFamily, RESULT_SIZE, family.Style | FontStyle.Regular))
            {
                text.SelectionFont = font;
                text.SelectionColor = ok ? Color.Blue : Color.Red;
                text.SelectedText = result_desc + "\r\n";       // Output NetworkCheck result
            }
        }

        // エラー表示の処理
        private void OutputFatalSystemError(FatalSystemError e, SyroLia ui)
        {

        }
        private void OutputFatalCheckError(FatalCheckError e, SyroLia ui)
        {

        }

        // アプリケーションエラーの処理
        private static String GetInternalMessageForFatalSystemError(FatalSystemError e)
        {
            // The texts are fixed in code rather than read from configuration; values not listed
            // get the generic message.
            switch (e)
            {
                case FatalSystemError.InternalError:
                    return "ネットワーク環境チェックツールアプリ実行時に異常が発生しました。OSを再起動し、それでも発生する場合はアプリを再ダウンロードしてください。";

                case FatalSystemError.IOError:
                    return "ファイルにアクセスできません。ディスクに十分な空き容量があるかどうか確認してください。";

                case FatalSystemError.CANNOT_READ_CONGIGURATION:
                    return "ネットワーク環境チェックツールアプリの一部（構成ファイル）に異常があります。時間をおいてからアプリを再ダウンロードしてください。";

                default:
                    return "不明なエラーが発生しました。";
            }
        }

        // プログレスバー
        public void StepProgressBar(ProgressBar bar)
        {
            // Each call advances by one; WinForms throws ArgumentOutOfRangeException once Value
            // would pass Maximum.
            bar.Value++;
            bar.Refresh();
        }

        // プログレスバーの番号
        public void PrepareProgressBar(ProgressBar bar, int numberOfChecking)
        {
            // Value is reset only after the new range is set, so the zero is always within range.
            bar.Minimum = 0;
            // numberOfChecking counts every step of the check. For example, all three checks give
            // Maximum 7, so seven calls to StepProgressBar reach the end.
            bar.Maximum = numberOfChecking;
            bar.Value = 0;
            bar.Refresh();
        }

        /// <summary>
        /// Set in Initialize; OutputResult uses index 0 for pass and index 1 for fail.
        /// </summary>
        private Bitmap[] _result_bitmap;

        // 表示結果箇所
        private const int COMMON_SIZE = 10;
        private const int APP_NAME_SIZE = 12;
        private const int SECTION_LINE_SIZE = 3;
        /// <summary>
        /// Font em sizes in points, used for headings and error messages (9) and for result lines
        /// (8).
        /// </summary>
        private const int EXPLANATION_SIZE = 9;
        private const int RESULT_SIZE = 8;
        private const int NEW_LINE_SIZE = 3;

        /// <summary>
        /// Maps each WOL cause name to the set of causes that outrank it; if any of those is also
        /// reported, the key cause is hidden by SortOutWOLCheckError. An empty set means the cause
        /// is never hidden. Keys must cover every cause that can be reported.
        /// </summary>
        static Dictionary<string, HashSet<string>> priority_map = new Dictionary<string, HashSet<string>>
        {
                {"INVALID_PORT_PARAMETER", new HashSet<string> { }},
                {"NO_REALWOW_ADAPTER", new HashSet<string> { "ADAPTER_NOT_FOUND", "MULTIPLE_ADAPTERS_FOUND" }},
                {"NO_REALWOW_DRIVER", new HashSet<string> { "ADAPTER_NOT_FOUND", "MULTIPLE_ADAPTERS_FOUND", "NO_REALWOW_ADAPTER" }},
                {"PPPOE_FOUND", new HashSet<string> { "ADAPTER_NOT_FOUND" }},
                {"IPV4ADDR_NOT_FOUND", new HashSet<string> { "ADAPTER_NOT_FOUND" }},
                {"MULTIPLE_ADAPTERS_FOUND", new HashSet<string> { "PPPOE_FOUND" }},
                {"ADAPTER_NOT_FOUND", new HashSet<string> { }},
                {"INVALID_ADAPTER_TYPE", new HashSet<string> { }},
                {"WOL_PACKET_UNREACHABLE", new HashSet<string> { }},
                {"REALWOW_PACKET_UNREACHABLE", new HashSet<string> { }},
                {"UPNP_NOT_AVAILABLE", new HashSet<string> { }},
                {"PNPDEVICEID_NOT_FOUND", new HashSet<string> { "WOL_REGISTRY_NOT_FOUND" } },
                {"WOL_REGISTRY_NOT_FOUND", new HashSet<string> { } },
                {"WOL_WMI_INSTANCE_NOT_FOUND", new HashSet<string> { "WOL_REGISTRY_NOT_FOUND", "PNPDEVICEID_NOT_FOUND" } },
                {"WAKE_ON_MAGIC_PACKET_ONLY_WMI_INSTANCE_NOT_FOUND", new HashSet<string> { "WOL_REGISTRY_NOT_FOUND", "PNPDEVICEID_NOT_FOUND", "WOL_WMI_INSTANCE_NOT_FOUND" } },
                {"CANNOT_REMOVE_PORTFORWARD", new HashSet<string> { }},
        };

        /// <summary>
        /// A cause listed here that survives prioritisation is raised as FatalCheckException
        /// instead of being shown as a result line.
        /// </summary>
        static Dictionary<string, FatalCheckError> fatalcheckerror_map = new Dictionary<string, FatalCheckError>
        {
                {"IPV4ADDR_NOT_FOUND", FatalCheckError.IPV4ADDR_NOT_FOUND},
                {"ADAPTER_NOT_FOUND", FatalCheckError.ADAPTER_NOT_FOUND},
                {"MULTIPLE_ADAPTERS_FOUND", FatalCheckError.MULTIPLE_ADAPTERS_FOUND},
        };
    }
}
