namespace com.pelvitia.mc.tool.ui
{
    partial class SyroLia
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SyroLia));
            this.closeButton = new System.Windows.Forms.Button();
            this.supportSiteLink = new System.Windows.Forms.LinkLabel();
            this.networkCheckResultBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.dateLabel = new System.Windows.Forms.Label();
            this.checkingLabel = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.toolNameLabel = new System.Windows.Forms.Label();
            this.ResultModePanel = new System.Windows.Forms.Panel();
            this.ResultMark3 = new System.Windows.Forms.PictureBox();
            this.ResultTextBox3 = new com.pelvitia.mc.tool.ui.LinkAvailableRichTextBox();
            this.ResultMark2 = new System.Windows.Forms.PictureBox();
            this.ResultTextBox2 = new com.pelvitia.mc.tool.ui.LinkAvailableRichTextBox();
            this.ResultMark1 = new System.Windows.Forms.PictureBox();
            this.ResultTextBox1 = new com.pelvitia.mc.tool.ui.LinkAvailableRichTextBox();
            this.AppNameDescription = new System.Windows.Forms.Label();
            this.VersionForResult = new System.Windows.Forms.Label();
            this.BackButton = new System.Windows.Forms.Button();
            this.SelectModePanel = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.App1ButtonForSelect = new System.Windows.Forms.Button();
            this.VersionForSelect = new System.Windows.Forms.Label();
            this.DescriptionForSelect = new System.Windows.Forms.Label();
            this.WaitingModePanel = new System.Windows.Forms.Panel();
            this.AnimationBox = new System.Windows.Forms.PictureBox();
            this.FatalModePanel = new System.Windows.Forms.Panel();
            this.MarkForFatal = new System.Windows.Forms.PictureBox();
            this.VersionForFatal = new System.Windows.Forms.Label();
            this.CloseButtonForFatal = new System.Windows.Forms.Button();
            this.FatalTextBox = new com.pelvitia.mc.tool.ui.LinkAvailableRichTextBox();
            this.ResultModePanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ResultMark3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ResultMark2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ResultMark1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.networkCheckResultBindingSource)).BeginInit();
            this.SelectModePanel.SuspendLayout();
            this.WaitingModePanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.AnimationBox)).BeginInit();
            this.FatalModePanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.MarkForFatal)).BeginInit();
            this.SuspendLayout();
            // 
            // closeButton
            // 
            this.closeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.closeButton.Font = new System.Drawing.Font("メイリオ", 10F);
            this.closeButton.Location = new System.Drawing.Point(573, 486);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(98, 30);
            this.closeButton.TabIndex = 2;
            this.closeButton.Text = "終了";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // supportSiteLink
            // 
            this.supportSiteLink.AutoSize = true;
            this.supportSiteLink.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.supportSiteLink.Location = new System.Drawing.Point(641, 30);
            this.supportSiteLink.Name = "supportSiteLink";
            this.supportSiteLink.Size = new System.Drawing.Size(44, 18);
            this.supportSiteLink.TabIndex = 3;
            this.supportSiteLink.TabStop = true;
            this.supportSiteLink.Text = "ヘルプ";
            this.supportSiteLink.VisitedLinkColor = System.Drawing.Color.Blue;
            this.supportSiteLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.supportSiteLink_LinkClicked);
            // 
            // networkCheckResultBindingSource
            // 
            this.networkCheckResultBindingSource.DataSource = typeof(NetworkCheckResult);
            // 
            // dateLabel
            // 
            this.dateLabel.AutoSize = true;
            this.dateLabel.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.dateLabel.Location = new System.Drawing.Point(249, 67);
            this.dateLabel.Name = "dateLabel";
            this.dateLabel.Size = new System.Drawing.Size(0, 18);
            this.dateLabel.TabIndex = 23;
            // 
            // checkingLabel
            // 
            this.checkingLabel.AutoSize = true;
            this.checkingLabel.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.checkingLabel.Location = new System.Drawing.Point(208, 250);
            this.checkingLabel.Name = "checkingLabel";
            this.checkingLabel.Size = new System.Drawing.Size(248, 18);
            this.checkingLabel.TabIndex = 26;
            this.checkingLabel.Text = "ネットワーク環境をチェックしています……";
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(185, 271);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(305, 10);
            this.progressBar.TabIndex = 25;
            // 
            // toolNameLabel
            // 
            this.toolNameLabel.AutoSize = true;
            this.toolNameLabel.Font = new System.Drawing.Font("メイリオ", 21F);
            this.toolNameLabel.Location = new System.Drawing.Point(3, 5);
            this.toolNameLabel.Name = "toolNameLabel";
            this.toolNameLabel.Size = new System.Drawing.Size(644, 42);
            this.toolNameLabel.TabIndex = 14;
            this.toolNameLabel.Text = "いつもアシスト ネットワーク環境チェックツール";
            // 
            // ResultModePanel
            // 
            this.ResultModePanel.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.ResultModePanel.Controls.Add(this.ResultMark3);
            this.ResultModePanel.Controls.Add(this.ResultTextBox3);
            this.ResultModePanel.Controls.Add(this.ResultMark2);
            this.ResultModePanel.Controls.Add(this.ResultTextBox2);
            this.ResultModePanel.Controls.Add(this.ResultMark1);
            this.ResultModePanel.Controls.Add(this.ResultTextBox1);
            this.ResultModePanel.Controls.Add(this.AppNameDescription);
            this.ResultModePanel.Controls.Add(this.VersionForResult);
            this.ResultModePanel.Controls.Add(this.BackButton);
            this.ResultModePanel.Controls.Add(this.dateLabel);
            this.ResultModePanel.Controls.Add(this.closeButton);
            this.ResultModePanel.Location = new System.Drawing.Point(0, 50);
            this.ResultModePanel.Name = "ResultModePanel";
            this.ResultModePanel.Size = new System.Drawing.Size(690, 520);
            this.ResultModePanel.TabIndex = 13;
            // 
            // ResultMark3
            // 
            this.ResultMark3.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ResultMark3.Location = new System.Drawing.Point(21, 308);
            this.ResultMark3.Name = "ResultMark3";
            this.ResultMark3.Size = new System.Drawing.Size(72, 72);
            this.ResultMark3.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.ResultMark3.TabIndex = 34;
            this.ResultMark3.TabStop = false;
            // 
            // ResultTextBox3
            // 
            this.ResultTextBox3.BackColor = System.Drawing.Color.White;
            this.ResultTextBox3.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.ResultTextBox3.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.ResultTextBox3.ImeMode = System.Windows.Forms.ImeMode.On;
            this.ResultTextBox3.Location = new System.Drawing.Point(115, 299);
            this.ResultTextBox3.Margin = new System.Windows.Forms.Padding(0);
            this.ResultTextBox3.Name = "ResultTextBox3";
            this.ResultTextBox3.ReadOnly = true;
            this.ResultTextBox3.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            this.ResultTextBox3.ShowSelectionMargin = true;
            this.ResultTextBox3.Size = new System.Drawing.Size(559, 163);
            this.ResultTextBox3.TabIndex = 33;
            this.ResultTextBox3.Text = "";
            this.ResultTextBox3.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.ResultTextBox_LinkClicked);
            // 
            // ResultMark2
            // 
            this.ResultMark2.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ResultMark2.Location = new System.Drawing.Point(21, 192);
            this.ResultMark2.Name = "ResultMark2";
            this.ResultMark2.Size = new System.Drawing.Size(72, 72);
            this.ResultMark2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.ResultMark2.TabIndex = 32;
            this.ResultMark2.TabStop = false;
            // 
            // ResultTextBox2
            // 
            this.ResultTextBox2.BackColor = System.Drawing.Color.White;
            this.ResultTextBox2.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.ResultTextBox2.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.ResultTextBox2.ImeMode = System.Windows.Forms.ImeMode.On;
            this.ResultTextBox2.Location = new System.Drawing.Point(115, 183);
            this.ResultTextBox2.Margin = new System.Windows.Forms.Padding(0);
            this.ResultTextBox2.Name = "ResultTextBox2";
            this.ResultTextBox2.ReadOnly = true;
            this.ResultTextBox2.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            this.ResultTextBox2.ShowSelectionMargin = true;
            this.ResultTextBox2.Size = new System.Drawing.Size(559, 199);
            this.ResultTextBox2.TabIndex = 31;
            this.ResultTextBox2.Text = "";
            this.ResultTextBox2.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.ResultTextBox_LinkClicked);
            // 
            // ResultMark1
            // 
            this.ResultMark1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ResultMark1.Location = new System.Drawing.Point(21, 79);
            this.ResultMark1.Name = "ResultMark1";
            this.ResultMark1.Size = new System.Drawing.Size(72, 72);
            this.ResultMark1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.ResultMark1.TabIndex = 30;
            this.ResultMark1.TabStop = false;
            // 
            // ResultTextBox1
            // 
            this.ResultTextBox1.BackColor = System.Drawing.Color.White;
            this.ResultTextBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.ResultTextBox1.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.ResultTextBox1.ImeMode = System.Windows.Forms.ImeMode.On;
            this.ResultTextBox1.Location = new System.Drawing.Point(115, 70);
            this.ResultTextBox1.Margin = new System.Windows.Forms.Padding(0);
            this.ResultTextBox1.Name = "ResultTextBox1";
            this.ResultTextBox1.ReadOnly = true;
            this.ResultTextBox1.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            this.ResultTextBox1.ShowSelectionMargin = true;
            this.ResultTextBox1.Size = new System.Drawing.Size(559, 198);
            this.ResultTextBox1.TabIndex = 29;
            this.ResultTextBox1.Text = "";
            this.ResultTextBox1.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.ResultTextBox_LinkClicked);
            // 
            // AppNameDescription
            // 
            this.AppNameDescription.Font = new System.Drawing.Font("メイリオ", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.AppNameDescription.Location = new System.Drawing.Point(12, 4);
            this.AppNameDescription.Name = "AppNameDescription";
            this.AppNameDescription.Size = new System.Drawing.Size(662, 36);
            this.AppNameDescription.TabIndex = 19;
            this.AppNameDescription.Text = "○○○○についてのネットワーク環境の動作チェックの結果";
            // 
            // VersionForResult
            // 
            this.VersionForResult.AutoSize = true;
            this.VersionForResult.DataBindings.Add(new System.Windows.Forms.Binding("Text", this.networkCheckResultBindingSource, "Copyright", true));
            this.VersionForResult.Font = new System.Drawing.Font("メイリオ", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.VersionForResult.Location = new System.Drawing.Point(2, 502);
            this.VersionForResult.Name = "VersionForResult";
            this.VersionForResult.Size = new System.Drawing.Size(247, 17);
            this.VersionForResult.TabIndex = 16;
            this.VersionForResult.Text = "Copyright PELVITIA CLIENT COMPUTING LTD. 2014-2018 Ver.";
            // 
            // BackButton
            // 
            this.BackButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.BackButton.Font = new System.Drawing.Font("メイリオ", 10F);
            this.BackButton.Location = new System.Drawing.Point(469, 485);
            this.BackButton.Name = "BackButton";
            this.BackButton.Size = new System.Drawing.Size(98, 30);
            this.BackButton.TabIndex = 35;
            this.BackButton.Text = "戻る";
            this.BackButton.UseVisualStyleBackColor = true;
            this.BackButton.Click += new System.EventHandler(this.BackButton_Click);
            // 
            // SelectModePanel
            // 
            this.SelectModePanel.BackColor = System.Drawing.Color.White;
            this.SelectModePanel.Controls.Add(this.panel2);
            this.SelectModePanel.Controls.Add(this.panel1);
            this.SelectModePanel.Controls.Add(this.App1ButtonForSelect);
            this.SelectModePanel.Controls.Add(this.VersionForSelect);
            this.SelectModePanel.Controls.Add(this.DescriptionForSelect);
            this.SelectModePanel.Location = new System.Drawing.Point(0, 50);
            this.SelectModePanel.Name = "SelectModePanel";
            this.SelectModePanel.Size = new System.Drawing.Size(690, 520);
            this.SelectModePanel.TabIndex = 31;
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(232)))), ((int)(((byte)(240)))), ((int)(((byte)(248)))));
            this.panel2.Location = new System.Drawing.Point(0, 188);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(660, 4);
            this.panel2.TabIndex = 39;
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(232)))), ((int)(((byte)(240)))), ((int)(((byte)(248)))));
            this.panel1.Location = new System.Drawing.Point(0, 146);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(690, 36);
            this.panel1.TabIndex = 38;
            // 
            // App1ButtonForSelect
            // 
            this.App1ButtonForSelect.BackColor = System.Drawing.Color.WhiteSmoke;
            this.App1ButtonForSelect.FlatAppearance.BorderColor = System.Drawing.Color.DarkGray;
            this.App1ButtonForSelect.FlatAppearance.BorderSize = 2;
            this.App1ButtonForSelect.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Silver;
            this.App1ButtonForSelect.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
            this.App1ButtonForSelect.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.App1ButtonForSelect.Font = new System.Drawing.Font("メイリオ", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.App1ButtonForSelect.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(32)))), ((int)(((byte)(64)))), ((int)(((byte)(120)))));
            this.App1ButtonForSelect.Location = new System.Drawing.Point(216, 321);
            this.App1ButtonForSelect.Name = "App1ButtonForSelect";
            this.App1ButtonForSelect.Size = new System.Drawing.Size(240, 46);
            this.App1ButtonForSelect.TabIndex = 35;
            this.App1ButtonForSelect.Text = "チェック開始";
            this.App1ButtonForSelect.UseVisualStyleBackColor = false;
            this.App1ButtonForSelect.Click += new System.EventHandler(this.App1ButtonForSelect_Click);
            // 
            // VersionForSelect
            // 
            this.VersionForSelect.AutoSize = true;
            this.VersionForSelect.DataBindings.Add(new System.Windows.Forms.Binding("Text", this.networkCheckResultBindingSource, "Copyright", true));
            this.VersionForSelect.Font = new System.Drawing.Font("メイリオ", 8F);
            this.VersionForSelect.Location = new System.Drawing.Point(2, 502);
            this.VersionForSelect.Name = "VersionForSelect";
            this.VersionForSelect.Size = new System.Drawing.Size(247, 17);
            this.VersionForSelect.TabIndex = 31;
            this.VersionForSelect.Text = "Copyright PELVITIA CLIENT COMPUTING LTD. 2014-2018 Ver.";
            // 
            // DescriptionForSelect
            // 
            this.DescriptionForSelect.AutoSize = true;
            this.DescriptionForSelect.Font = new System.Drawing.Font("メイリオ", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.DescriptionForSelect.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(40)))), ((int)(((byte)(80)))), ((int)(((byte)(144)))));
            this.DescriptionForSelect.Location = new System.Drawing.Point(51, 17);
            this.DescriptionForSelect.Name = "DescriptionForSelect";
            this.DescriptionForSelect.Size = new System.Drawing.Size(582, 112);
            this.DescriptionForSelect.TabIndex = 3;
            this.DescriptionForSelect.Text = "ご自宅のネットワーク環境において、いつもアシストサービスが\r\nご利用になれるかを確認できるツールです。\r\nパソコンを" +
    "ネットワークに接続してから「チェック開始」を押して\r\nください。";
            // 
            // WaitingModePanel
            // 
            this.WaitingModePanel.BackColor = System.Drawing.Color.White;
            this.WaitingModePanel.Controls.Add(this.AnimationBox);
            this.WaitingModePanel.Controls.Add(this.checkingLabel);
            this.WaitingModePanel.Controls.Add(this.progressBar);
            this.WaitingModePanel.Location = new System.Drawing.Point(0, 50);
            this.WaitingModePanel.Name = "WaitingModePanel";
            this.WaitingModePanel.Size = new System.Drawing.Size(688, 518);
            this.WaitingModePanel.TabIndex = 31;
            // 
            // AnimationBox
            // 
            this.AnimationBox.ErrorImage = null;
            this.AnimationBox.Location = new System.Drawing.Point(224, 52);
            this.AnimationBox.Name = "AnimationBox";
            this.AnimationBox.Size = new System.Drawing.Size(221, 148);
            this.AnimationBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.AnimationBox.TabIndex = 27;
            this.AnimationBox.TabStop = false;
            // 
            // FatalModePanel
            // 
            this.FatalModePanel.BackColor = System.Drawing.Color.White;
            this.FatalModePanel.Controls.Add(this.MarkForFatal);
            this.FatalModePanel.Controls.Add(this.VersionForFatal);
            this.FatalModePanel.Controls.Add(this.CloseButtonForFatal);
            this.FatalModePanel.Controls.Add(this.FatalTextBox);
            this.FatalModePanel.Location = new System.Drawing.Point(0, 50);
            this.FatalModePanel.Name = "FatalModePanel";
            this.FatalModePanel.Size = new System.Drawing.Size(690, 520);
            this.FatalModePanel.TabIndex = 36;
            // 
            // MarkForFatal
            // 
            this.MarkForFatal.Image = ((System.Drawing.Image)(resources.GetObject("MarkForFatal.Image")));
            this.MarkForFatal.Location = new System.Drawing.Point(64, 17);
            this.MarkForFatal.Name = "MarkForFatal";
            this.MarkForFatal.Size = new System.Drawing.Size(100, 100);
            this.MarkForFatal.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.MarkForFatal.TabIndex = 38;
            this.MarkForFatal.TabStop = false;
            // 
            // VersionForFatal
            // 
            this.VersionForFatal.AutoSize = true;
            this.VersionForFatal.DataBindings.Add(new System.Windows.Forms.Binding("Text", this.networkCheckResultBindingSource, "Copyright", true));
            this.VersionForFatal.Font = new System.Drawing.Font("メイリオ", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.VersionForFatal.Location = new System.Drawing.Point(2, 502);
            this.VersionForFatal.Name = "VersionForFatal";
            this.VersionForFatal.Size = new System.Drawing.Size(247, 17);
            this.VersionForFatal.TabIndex = 36;
            this.VersionForFatal.Text = "Copyright PELVITIA CLIENT COMPUTING LTD. 2014-2018 Ver.";
            // 
            // CloseButtonForFatal
            // 
            this.CloseButtonForFatal.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.CloseButtonForFatal.Font = new System.Drawing.Font("メイリオ", 10F);
            this.CloseButtonForFatal.Location = new System.Drawing.Point(578, 485);
            this.CloseButtonForFatal.Name = "CloseButtonForFatal";
            this.CloseButtonForFatal.Size = new System.Drawing.Size(98, 30);
            this.CloseButtonForFatal.TabIndex = 36;
            this.CloseButtonForFatal.Text = "終了";
            this.CloseButtonForFatal.UseVisualStyleBackColor = true;
            this.CloseButtonForFatal.Click += new System.EventHandler(this.CloseButtonForFatal_Click);
            // 
            // FatalTextBox
            // 
            this.FatalTextBox.BackColor = System.Drawing.Color.White;
            this.FatalTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.FatalTextBox.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.FatalTextBox.ImeMode = System.Windows.Forms.ImeMode.On;
            this.FatalTextBox.Location = new System.Drawing.Point(64, 120);
            this.FatalTextBox.Margin = new System.Windows.Forms.Padding(0);
            this.FatalTextBox.Name = "FatalTextBox";
            this.FatalTextBox.ReadOnly = true;
            this.FatalTextBox.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            this.FatalTextBox.ShowSelectionMargin = true;
            this.FatalTextBox.Size = new System.Drawing.Size(559, 198);
            this.FatalTextBox.TabIndex = 37;
            this.FatalTextBox.Text = "";
            // 
            // SyroLia
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Gainsboro;
            this.ClientSize = new System.Drawing.Size(688, 568);
            this.Controls.Add(this.supportSiteLink);
            this.Controls.Add(this.toolNameLabel);
            this.Controls.Add(this.SelectModePanel);
            this.Controls.Add(this.ResultModePanel);
            this.Controls.Add(this.FatalModePanel);
            this.Controls.Add(this.WaitingModePanel);
            this.ForeColor = System.Drawing.SystemColors.ControlText;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SyroLia";
            this.Text = "いつもアシスト ネットワーク環境チェックツール";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SyroLia_FormClosed);
            this.Load += new System.EventHandler(this.SyroLia_Load);
            this.ResultModePanel.ResumeLayout(false);
            this.ResultModePanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ResultMark3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ResultMark2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ResultMark1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.networkCheckResultBindingSource)).EndInit();
            this.SelectModePanel.ResumeLayout(false);
            this.SelectModePanel.PerformLayout();
            this.WaitingModePanel.ResumeLayout(false);
            this.WaitingModePanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.AnimationBox)).EndInit();
            this.FatalModePanel.ResumeLayout(false);
            this.FatalModePanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.MarkForFatal)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button closeButton;
        private System.Windows.Forms.LinkLabel supportSiteLink;
        private System.Windows.Forms.Panel ResultModePanel;
        private System.Windows.Forms.Label toolNameLabel;
        private System.Windows.Forms.Label VersionForResult;
        private System.Windows.Forms.Label AppNameDescription;
        private System.Windows.Forms.Label dateLabel;
        private System.Windows.Forms.Label checkingLabel;
        private System.Windows.Forms.ProgressBar progressBar;
        private LinkAvailableRichTextBox ResultTextBox1;
        private System.Windows.Forms.Panel SelectModePanel;
        private System.Windows.Forms.Panel WaitingModePanel;
        private System.Windows.Forms.Label DescriptionForSelect;
        private System.Windows.Forms.Label VersionForSelect;
        private System.Windows.Forms.Button App1ButtonForSelect;
        private System.Windows.Forms.PictureBox AnimationBox;
        private System.Windows.Forms.PictureBox ResultMark1;
        private System.Windows.Forms.PictureBox ResultMark3;
        private LinkAvailableRichTextBox ResultTextBox3;
        private System.Windows.Forms.PictureBox ResultMark2;
        private LinkAvailableRichTextBox ResultTextBox2;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button BackButton;
        private System.Windows.Forms.Panel FatalModePanel;
        private LinkAvailableRichTextBox FatalTextBox;
        private System.Windows.Forms.Label VersionForFatal;
        private System.Windows.Forms.Button CloseButtonForFatal;
        private System.Windows.Forms.PictureBox MarkForFatal;
        private System.Windows.Forms.BindingSource networkCheckResultBindingSource;
        private System.Windows.Forms.Panel panel2;
    }
}
