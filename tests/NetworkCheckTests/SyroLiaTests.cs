/*
 * Runs the SyroLia desktop program end to end under xUnit. Each SyroLia test calls Start, which
 * runs the non-public Main on its own STA thread and waits for the first open form to show. The
 * tests then read private control fields by reflection and press buttons through Invoke, so all UI
 * access happens on that thread. The constructor prepares the working folder before Start, and
 * Dispose closes the window and joins the thread. SortOutWOLCheckErrorTests calls
 * NetworkCheckResult directly, with no UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using com.pelvitia.mc.tool.ui;
using Xunit;

namespace NetworkCheckTests
{
    /// <summary>
    /// SyroLia: Program.Main runs on its own UI thread in the working folder, as the
    /// user starts it; the tests read the window's controls and press its buttons.
    /// </summary>
    public class SyroLiaTests : InWorkFolder
    {
        /// <summary>
        /// Thread running Main; it is set only by Start, so Dispose checks it for null before
        /// joining.
        /// </summary>
        private Thread ui;
        /// <summary>
        /// First open form, taken as the main window; it stays null if Start times out.
        /// </summary>
        private Form form;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets this folder setup before
        /// it calls Start.
        /// </summary>
        public SyroLiaTests()
        {
            // File.Copy throws if Configuration.json already exists here; the broken-configuration
            // test overwrites the copy afterwards.
            File.Copy(Path.Combine(OutDir, "Configuration.json"), "Configuration.json");
            File.WriteAllLines("router.state", new[] { "udn uuid:2c9e4b1a-7d3f-4a60-8b2e-5f1c0d9a3e47", "name test router", "external 198.51.100.62" });
            SetVariable("NWCHECK_ROUTER", Path.Combine(Dir, "router.state"));
            SetVariable("NWCHECK_NETWORKS", Path.Combine(Dir, "networks.state"));
            // Program keeps the cheat sheet it read in a static table; each run starts without one
            ((Dictionary<string, string>)typeof(Program).GetField("_cheat_sheet", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }

        /// <summary>
        /// Closing goes through Invoke because the form belongs to the UI thread. The 30-second
        /// join keeps a hung thread from stalling cleanup, and base.Dispose runs either way.
        /// </summary>
        public override void Dispose()
        {
            // When a test has already ended the program, the form's handle is gone and Invoke
            // would throw, so it is skipped.
            if (form != null && ui.IsAlive)
            {
                form.Invoke((Action)form.Close);
            }
            if (ui != null)
            {
                ui.Join(30000);
            }
            base.Dispose();
        }

        /// <summary>Starts SyroLia's Main and waits until its window is shown.</summary>
        private void Start()
        {
            // Main is private, so it is found by reflection and invoked with an empty argument
            // array.
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            ui = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
            // The apartment state must be set before Start, and WinForms needs STA.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Until(() => Application.OpenForms.Count > 0 && Application.OpenForms[0].Visible, 30);
            form = Application.OpenForms[0];
        }

        /// <summary>
        /// Polls every 100 ms and checks the condition before the deadline, so a condition that
        /// turns true late still passes. With 30 seconds there are about 300 polls before the
        /// assertion fails with "timed out".
        /// </summary>
        private static void Until(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Reads a private field of the form's own type by name. A misspelt name makes GetField
        /// return null and throw here, and a wrong T fails the cast. Callers wrap it in OnUI or
        /// Invoke so control properties are read on the UI thread.
        /// </summary>
        private T Control<T>(string name) where T : Control
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private TResult OnUI<TResult>(Func<TResult> f)
        {
            // Invoke runs f on the form's thread, waits for it and returns its result as object,
            // which is cast back.
            return (TResult)form.Invoke(f);
        }

        private bool Visible(string panel)
        {
            return OnUI(() => Control<Panel>(panel).Visible);
        }

        private string Text(string control)
        {
            return OnUI(() => Control<Control>(control).Text);
        }

        private void Click(string button)
        {
            // Invoke returns once the click handler returns; RunCheck then polls separately for
            // the outcome.
            form.Invoke((Action)(() => Control<Button>(button).PerformClick()));
        }

        /// <summary>Presses 「チェック開始」 and waits for the result or the fatal page.</summary>
        private void RunCheck()
        {
            Click("App1ButtonForSelect");
            // A check can take up to 120 seconds, and either the result page or the fatal page
            // ends the wait.
            Until(() => Visible("ResultModePanel") || Visible("FatalModePanel"), 120);
        }

        [Fact]
        public void OpensOnTheSelectPageWithTheCopyright()
        {
            Start();
            Assert.True(Visible("SelectModePanel"));
            Assert.False(Visible("FatalModePanel"));
            Assert.Equal("Copyright PELVITIA LIMITED 2014,2017 Ver.0.0.0.0", Text("VersionForSelect"));
        }

        [Fact]
        public void BrokenConfigurationShowsTheFatalPage()
        {
            // A truncated JSON document replaces the copied configuration, so reading it fails at
            // startup.
            File.WriteAllText("Configuration.json", "{ \"Version\": ");
            Start();
            Assert.True(Visible("FatalModePanel"));
            Assert.Contains("構成ファイル", Text("FatalTextBox"));

            Click("CloseButtonForFatal");
            // The close button on the fatal page ends Main, so the thread finishes within the join
            // timeout.
            Assert.True(ui.Join(30000));
        }

        [Fact]
        public void CheckRunsEveryHelperAndShowsTheResultPage()
        {
            LayOutRunFolder();
            Start();
            RunCheck();

            Assert.True(Visible("ResultModePanel"));
            Assert.Equal("いつもアシスト チャットボットについてのネットワーク環境の動作チェックの結果", Text("AppNameDescription"));
            Assert.Equal("サービスのサーバー(MQTT)への接続\r\nサーバーに接続できます。\r\n", Text("ResultTextBox1"));
            Assert.Equal("ルーター(NAT)の種類\r\nご利用いただけるルーター(フルコーンNAT)です。\r\n", Text("ResultTextBox2"));
            Assert.Equal("リモート起動(Wake on LAN)\r\nリモート起動をご利用いただけます。\r\n", Text("ResultTextBox3"));
            Assert.True(OnUI(() => Control<PictureBox>("ResultMark3").Visible && Control<PictureBox>("ResultMark3").Image != null));
            // every step of the check was counted, so the progress bar ended full
            int[] bar = OnUI(() => new[] { Control<ProgressBar>("progressBar").Value, Control<ProgressBar>("progressBar").Maximum });
            Assert.Equal(bar[1], bar[0]);
            // the category was made private for the check and set back afterwards
            Assert.Equal(Adapter + " Public", File.ReadAllText("networks.state").Trim());

            Click("BackButton");
            Assert.True(Visible("SelectModePanel"));
            using (new Blocked("udp dport 65530"))   // the direct check's echo is lost: type A fails
            {
                RunCheck();
            }
            // the configured link reads in place, followed by the rest of its sentence
            Assert.Equal("リモート起動(Wake on LAN)\r\nリモート起動(RealWoW方式)をご利用いただけます。\r\n"
                         + "テストパケット方式のリモート起動はご利用いただけません。詳しくはサポートページをご覧ください。\r\n"
                         + "・テストパケットによるパケット送受信テストに失敗しました。ファイアウォールでパケットがブロックされている可能性があります。\r\n",
                         Text("ResultTextBox3"));
            // Closing from the result page also ends Main, which the join confirms.
            Click("closeButton");
            Assert.True(ui.Join(30000));
        }

        [Fact]
        public void HelperIOErrorShowsTheFatalPage()
        {
            LayOutRunFolder();
            File.Delete("PELVARIX\\SetPortForward.exe");   // DalraLix /check then exits 31
            Start();
            RunCheck();

            Assert.True(Visible("FatalModePanel"));
            Assert.Contains("ファイルにアクセスできません", Text("FatalTextBox"));
        }

        [Fact]
        public void CheatSheetOverridesAHelper()
        {
            LayOutRunFolder();
            // The sheet makes the category check report Private and the WOL check report an
            // internal error, so the run ends on the fatal page.
            File.WriteAllText("SyroLia_CheatSheet.txt", "# 開発用\nGetNetworkCategory:Private\nCheckWOL:InternalError\n");
            Start();
            RunCheck();

            Assert.True(Visible("FatalModePanel"));
            Assert.Contains("異常が発生しました", Text("FatalTextBox"));
            // Because the sheet reports the category as Private, the networks state file is never
            // written.
            Assert.False(File.Exists("networks.state"));
        }
    }

    public class SortOutWOLCheckErrorTests
    {
        /// <summary>
        /// Wraps each id in a DalraLix.Error so lists can be built inline.
        /// </summary>
        private static List<DalraLix.Error<DalraLix.WOLCheckResult>> Errors(params DalraLix.WOLCheckResult[] ids)
        {
            return new List<DalraLix.Error<DalraLix.WOLCheckResult>>(Array.ConvertAll(ids, id => new DalraLix.Error<DalraLix.WOLCheckResult>(id)));
        }

        [Fact]
        public void KeepsRootCausesAndRaisesTheFatalOnes()
        {
            var result = new NetworkCheckResult();
            List<DalraLix.WOLCheckResult> kept;
            // With DRIVER, ADAPTER, UPNP and UPNP as input, only NO_REALWOW_ADAPTER and one
            // UPNP_NOT_AVAILABLE are kept: the driver entry is dropped and the repeat collapses.
            result.SortOutWOLCheckError(Errors(DalraLix.WOLCheckResult.NO_REALWOW_DRIVER, DalraLix.WOLCheckResult.NO_REALWOW_ADAPTER,
                                               DalraLix.WOLCheckResult.UPNP_NOT_AVAILABLE, DalraLix.WOLCheckResult.UPNP_NOT_AVAILABLE), out kept);
            Assert.Equal(new[] { "NO_REALWOW_ADAPTER", "UPNP_NOT_AVAILABLE" }, kept.ConvertAll(k => k.ToString()));

            // ADAPTER_NOT_FOUND raises FatalCheckException with that reason even though other ids
            // follow it.
            var e = Assert.Throws<FatalCheckException>(() => result.SortOutWOLCheckError(
                Errors(DalraLix.WOLCheckResult.ADAPTER_NOT_FOUND, DalraLix.WOLCheckResult.NO_REALWOW_ADAPTER, DalraLix.WOLCheckResult.IPV4ADDR_NOT_FOUND), out kept));
            Assert.Equal(FatalCheckError.ADAPTER_NOT_FOUND, e.Reason);
        }
    }
}
