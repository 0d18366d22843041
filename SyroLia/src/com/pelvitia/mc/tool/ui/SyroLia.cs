using com.pelvitia.mc.tool.core;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace com.pelvitia.mc.tool.ui
{
    public partial class SyroLia : Form
    {
        private const string SUPPORT_SITE_URL = "http://support.example/assist/support.html#wol";

        /// <summary>
        /// Check engine given to Initialize; StartChecking sets its schedule and then runs it on a
        /// worker task.
        /// </summary>
        private NetworkCheck _check;
        private NetworkCheckResult _check_result;
        /// <summary>
        /// Frames of the waiting animation. The loop indexes 0 to 2, so at least three frames are
        /// needed.
        /// </summary>
        private Bitmap[] _waiting;

        public SyroLia()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The port probe runs before the binding is set. If the probe throws, the method returns
        /// on the fatal panel and never reaches SetModeSelect.
        /// </summary>
        public void Initialize(object config, NetworkCheck check, NetworkCheckResult check_result, Bitmap[] waiting)
        {
            _check = check;
            _check_result = check_result;
            _waiting = waiting;

            try
            {
                AllowWindowsFirewall();
                networkCheckResultBindingSource.DataSource = _check_result;
            }
            catch (FatalCheckException ex)
            {
                check_result.OutputFatalCheckError(ex.Reason, FatalTextBox);
                SetModeFatal();
                return;
            }
            catch (FatalSystemException ex)
            {
                check_result.OutputFatalSystemError(ex.Reason, FatalTextBox);
                SetModeFatal();
                return;
            }

            SetModeSelect();
        }

        /// <summary>
        /// Shows the fatal panel without the port probe or the binding. _check stays unset, and the
        /// fatal panel offers only a close button.
        /// </summary>
        public void InitializeAsFatal(NetworkCheckResult check_result, FatalSystemError reason)
        {
            check_result.OutputFatalSystemError(reason, FatalTextBox);
            SetModeFatal();
        }

        // アプリケーション自身のポートを開放する。
        private void AllowWindowsFirewall()
        {
            // Binds port 0 so the operating system picks a free port, then closes it and binds
            // that same number again with a plain UdpClient. Per the method's own comment, this
            // opens the application's port. Any exception is logged and turned into
            // FatalCheckException with WINDOWS_FIREWALL.
            UdpClient udp_sock = null;
            UdpClient udp_sock_for_check = null;
            bool success = true;
            
            try
            {
                // 特殊なポート番号の 0 を指定する。 
                udp_sock = new UdpClient(0, AddressFamily.InterNetwork);
                // If the system picked 54321, the second client binds 54321. Each reference is set
                // to null after Close so that finally does not close it again.
                int assigned_port = ((IPEndPoint)udp_sock.Client.LocalEndPoint).Port;
                udp_sock.Close();
                udp_sock = null;

                // ポートの開放設定を行う
                udp_sock_for_check = new UdpClient(assigned_port);
                udp_sock_for_check.Close();
                udp_sock_for_check = null;

                success = true;
            }
            catch (Exception e)
            {
                success = false;
                LogManager.Log("udp socket create error");
                LogManager.Log(e.ToString());
            }
            finally
            {
                // Closes only the sockets still open because an exception came between creating
                // one and its explicit Close.
                if (udp_sock != null)
                {
                    udp_sock.Close();
                }
                if (udp_sock_for_check != null)
                {
                    udp_sock_for_check.Close();
                }
            }

            if (!success)
            {
                throw new FatalCheckException(FatalCheckError.WINDOWS_FIREWALL);
            }
        }

        /// <summary>
        /// Each SetMode method makes exactly one of the four panels visible. Refresh repaints at
        /// once instead of waiting for the next paint message.
        /// </summary>
        public void SetModeFatal()
        {
            SelectModePanel.Visible = false;
            WaitingModePanel.Visible = false;
            ResultModePanel.Visible = false;
            FatalModePanel.Visible = true;
            this.Refresh();
        }

        public void SetModeSelect()
        {
            SelectModePanel.Visible = true;
            WaitingModePanel.Visible = false;
            ResultModePanel.Visible = false;
            FatalModePanel.Visible = false;
            this.Refresh();
        }

        public void SetModeWaiting()
        {
            SelectModePanel.Visible = false;
            WaitingModePanel.Visible = true;
            ResultModePanel.Visible = false;
            FatalModePanel.Visible = false;
            this.Refresh();
        }

        public void SetModeResult()
        {
            SelectModePanel.Visible = false;
            WaitingModePanel.Visible = false;
            ResultModePanel.Visible = true;
            FatalModePanel.Visible = false;
            this.Refresh();
        }

        private void StartChecking(string app_name)
        {
            // 選択したアプリケーションのチェック仕様を取得する
            _check.SetNetworkCheckSchedule(app_name);

            // select->waiting
            WaitingModePanel.Visible = true;
            // Same panel state as SetModeWaiting, set inline.
            SelectModePanel.Visible = false;
            ResultModePanel.Visible = false;
            FatalModePanel.Visible = false;
            this.Refresh();

            // result ui パーツ
            PictureBox[] result_marks = new PictureBox[] 
            { 
                ResultMark1,
                ResultMark2,
                ResultMark3
            };
            // Index i of this array and of result_marks form one result row for OutputResult.
            LinkAvailableRichTextBox[] result_texts = new LinkAvailableRichTextBox[]
            {
                ResultTextBox1,
                ResultTextBox2,
                ResultTextBox3
            };

            // プログレスバーを準備する
            int number_of_steps = _check.GetNumberOfCheckSteps();
            // The bar is prepared with the step count before either task starts. step marshals
            // StepProgressBar onto the UI thread through Invoke, which blocks the worker until the
            // bar has moved.
            _check_result.PrepareProgressBar(progressBar, number_of_steps);

            // 呼出し階層が 2 階層あるので、ここでダウンキャストしておく
            Action step = () => this.Invoke((Action)(() => _check_result.StepProgressBar(progressBar)));

            // チェック済みフラグを用意する
            bool has_checked = false;

            // チェック用タスク
            var check_task = new Task(() =>
            {
                // has_checked is a captured local shared with the animation task. It becomes true
                // only when Check returns without throwing.
                try
                {
                    // Check is given step so it can advance the bar from this worker thread.
                    _check.Check(step);
                    // Set before the panel switch so the animation loop ends after its current
                    // one-second sleep.
                    has_checked = true;
                    this.Invoke((Action)(() =>
                    {
                        // The app name is written, then the result rows, then the result panel is
                        // shown, all in one Invoke on the UI thread.
                        _check_result.OutputAppName(app_name, AppNameDescription);
                        _check_result.OutputResult(app_name, _check, result_marks, result_texts);

                        // waiting->result
                        SetModeResult();
                        this.Refresh();
                    }));
                }
                catch (FatalCheckException ex)
                {
                    // The exception is logged with its full text before the reason is shown on the
                    // fatal panel.
                    LogManager.Log(string.Format("check_task: Exception: {0}", ex));
                    this.Invoke((Action)(() =>
                    {
                        _check_result.OutputFatalCheckError(ex.Reason, FatalTextBox);
                        SetModeFatal();
                        this.Refresh();
                    }));
                }
                catch (FatalSystemException ex)
                {
                    LogManager.Log(string.Format("check_task: Exception: {0}", ex));
                    this.Invoke((Action)(() =>
                    {
                        _check_result.OutputFatalSystemError(ex.Reason, FatalTextBox);
                        SetModeFatal();
                        this.Refresh();
                    }));
                }
            });
            // 待受画面アニメーション用タスク
            var waiting_animation_task = new Task(() =>
            {
                int animation_frame = 0;
                try
                {
                    // Polls the flag once per loop, so the animation stops within about one second
                    // of Check returning.
                    while (!has_checked)
                    {
                        this.Invoke((Action)(() =>
                        {
                            AnimationBox.WaitOnLoad = true;
                            AnimationBox.Image = _waiting[animation_frame];
                            AnimationBox.SizeMode = PictureBoxSizeMode.StretchImage;
                            AnimationBox.Refresh();
                        }));
                        // The frame counter wraps: from frame 2 the next is (2 + 1) % 3 = 0.
                        animation_frame = (animation_frame + 1) % 3;
                        Thread.Sleep(1000);
                    }
                }
                catch (Exception ex)
                {
                    // An exception here, for example from Invoke after the window is closed, ends
                    // the animation with only a log entry.
                    LogManager.Log(string.Format("waiting_animation_task: Exception: {0}", ex));
                }
            });

            // waiting_animation_task の実行を開始する
            waiting_animation_task.Start();
            // check_task の実行を開始する
            check_task.Start();
        }

        /// <summary>
        /// Writes only log markers; no check work starts on load.
        /// </summary>
        private void SyroLia_Load(object sender, EventArgs e)
        {
            LogManager.Log("============================================================================");
            LogManager.Log("SyroLia_Load() IN");
            LogManager.Log("SyroLia_Load() OUT");
        }

        /// <summary>
        /// The separator written here is followed by another one from SyroLia_FormClosed.
        /// </summary>
        private void closeButton_Click(object sender, EventArgs e)
        {
            LogManager.Log("============================================================================");
            Close();
        }

        private void CloseButtonForFatal_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void SyroLia_FormClosed(object sender, FormClosedEventArgs e)
        {
            LogManager.Log("============================================================================");
        }

        private void supportSiteLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            supportSiteLink.LinkVisited = true;
            // Marks the link as visited, then opens the support page with the system's default
            // handler.
            Process.Start(SUPPORT_SITE_URL);
        }

        private void ResultTextBox_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            string link_name;
            string link_url;
            // Splits the clicked link text into a display name and a URL; only the URL is used.
            LinkAvailableRichTextBox.ParseLinkText(e.LinkText, out link_name, out link_url);
            Process.Start(link_url);
        }

        private void App1ButtonForSelect_Click(object sender, EventArgs e)
        {
            // The name passed here selects the check schedule and is also shown as the app name on
            // the result panel.
            StartChecking("ChatBot");
        }

        private void App2ButtonForSelect_Click(object sender, EventArgs e)
        {
            StartChecking("MyCloudPlay");
        }

        private void App3ButtonForSelect_Click(object sender, EventArgs e)
        {
            StartChecking("MyCloudEcoDX");
        }

        /// <summary>
        /// Leaves the panels in the same state as SetModeSelect, so a new check can be started.
        /// </summary>
        private void BackButton_Click(object sender, EventArgs e)
        {
            SelectModePanel.Visible = true;
            ResultModePanel.Visible = false;
            WaitingModePanel.Visible = false;
            FatalModePanel.Visible = false;
            this.Refresh();
        }
    }
}
