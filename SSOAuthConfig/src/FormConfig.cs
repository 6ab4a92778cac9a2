/*
 * Edits a configuration file kept in the executable's folder and starts or stops a service through
 * SSOAuthController. The constructor calls Initialize, which asks the controller for the service
 * state, parses the file into ConfigFile and fills the certificate list from the local machine
 * store. UpdateValues then copies ConfigFile values into the controls. Mode and certificate
 * choices go into ConfigFile as soon as they change, but port, duration and server text reach it
 * only when Apply writes the file. Start is enabled only while the service is stopped, and Stop,
 * View and Clear only while it runs.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SSOAuthConfig
{
    /// <summary>
    /// Summary description for FormConfig.
    /// </summary>
    public class FormConfig : System.Windows.Forms.Form
    {
        private SSOAuthController controller;
        private ConfigFile configFile;
        /// <summary>
        /// Folder of the executable with its trailing separator; Initialize sets it and Apply joins
        /// it with the file name, so both use the same path.
        /// </summary>
        private string m_sRelativePath;
        /// <summary>
        /// Starts true and is cleared when the status query in Initialize throws; while false,
        /// Apply writes the file without touching the service.
        /// </summary>
        bool m_bServiceInstalled;
        private System.ComponentModel.Container components;
        private System.Windows.Forms.GroupBox m_grpConf;
        private System.Windows.Forms.GroupBox m_grpService;
        private System.Windows.Forms.Button m_btnStart;
        private System.Windows.Forms.Button m_btnStop;
        private System.Windows.Forms.Button m_btnDefault;
        private System.Windows.Forms.Button m_btnExport;
        private System.Windows.Forms.Button m_btnClear;
        private System.Windows.Forms.Button m_btnView;
        private System.Windows.Forms.Label m_labelMode;
        private System.Windows.Forms.Label m_labelPort;
        private System.Windows.Forms.Label m_labelValid;
        private System.Windows.Forms.Label m_labelValidSeconds;
        private System.Windows.Forms.Label m_labelServer;
        private System.Windows.Forms.Label m_labelCert;
        private System.Windows.Forms.TextBox m_textServer;
        private System.Windows.Forms.TextBox m_textPort;
        private System.Windows.Forms.TextBox m_textValid;
        private System.Windows.Forms.MenuStrip menuStrip;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ComboBox m_cbMode;
        private System.Windows.Forms.ComboBox m_cbCert;
        private System.Windows.Forms.Button m_btnApply;
        private System.Windows.Forms.GroupBox m_grpCert;
        private System.Windows.Forms.GroupBox m_grpDB;

        public FormConfig()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Both objects must exist before Initialize, which uses them at once.
            this.controller = new SSOAuthController();
            this.configFile = new ConfigFile();
            this.m_bServiceInstalled = true;

            Initialize();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Initialize gui controls based on configuration file.
        /// </summary>
        private void Initialize()
        {
            bool bRunning;
            string sFile, sPath;
            string[] arrayCommandLine = Environment.GetCommandLineArgs();
            // The prefix kept is the executable's folder with its trailing separator, so
            // "C:\Tools\GTA-SSOAuthConfig.exe" gives "C:\Tools\", and a bare file name gives "".
            int len = arrayCommandLine[0].LastIndexOfAny(new char[] { '\\', '/' }) + 1;
            sPath = arrayCommandLine[0].Substring(0, len);

            m_sRelativePath = sPath;
            sFile = sPath + "GTA-SSOAuth.conf";

            try
            {
                // Any exception here, not only a missing service, is reported as not installed and
                // leaves the four service buttons as the designer set them.
                bRunning = controller.IsServiceRunning();
                m_btnStart.Enabled = !bRunning;
                m_btnStop.Enabled = bRunning;
                m_btnView.Enabled = bRunning;
                m_btnClear.Enabled = bRunning;
            }
            catch (Exception)
            {
                MessageBox.Show("GTA SSOAuth service, not installed.");
                m_bServiceInstalled = false;
            }

            // The file must be parsed and the certificate list filled before UpdateValues, which
            // selects a certificate by the parsed subject.
            configFile.vParseConfiguration(sFile);
            vFindServerCert();

            // Filling the controls raises their TextChanged and SelectedIndexChanged handlers,
            // which all enable Apply; the check below must run afterwards so its setting is the
            // one that holds.
            UpdateValues();

            /* check if we just created default conf file,
            allow to apply changes. Disable "Start" button */
            if (File.Exists(sFile) == false)
            {
                // With no file on disk the shown values are not yet saved, so Apply is offered and
                // Start is held back until a file exists.
                m_btnApply.Enabled = true;
                m_btnStart.Enabled = false;
            }
            else
            {
                m_btnApply.Enabled = false;
            }
        }



        private void UpdateValues()
        {
            int nItem = 0;

            // FindString matches the first item starting with the subject, ignoring case, and
            // returns -1 on no match; an empty subject keeps item 0, "<Automatic>".
            if (!String.IsNullOrEmpty(configFile.CertSubject()))
            {
                nItem = m_cbCert.FindString(configFile.CertSubject());
            }

            m_textPort.Text = configFile.Port().ToString();

            m_textValid.Text = configFile.ValidDuration().ToString();

            m_textServer.Text = configFile.RemoteAddress();

            if (nItem < 0)
            {
                // An unmatched subject falls back to "<Automatic>"; the selection handler then
                // writes that text back into ConfigFile as the subject.
                m_cbCert.SelectedIndex = 0;
            }
            else
            {
                m_cbCert.SelectedIndex = nItem;
            }

            if (configFile.ModeServer())
            {
                // Index 1 is "Server" in the designer list; server mode needs no remote address,
                // so its field is hidden.
                m_cbMode.SelectedIndex = 1;
                m_labelServer.Hide();
                m_textServer.Hide();
            }
            else
            {
                m_cbMode.SelectedIndex = 0;
                m_labelServer.Show();
                m_textServer.Show();
            }
        }
        /// <summary>
        /// Find server certificate
        /// </summary>
        private void vFindServerCert()
        {
            try
            {
                // The search uses only certificates that are currently valid and allow key
                // encipherment, and that count also decides whether Export is enabled.
                X509Store store = new X509Store(StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);

                X509Certificate2Collection certcol = store.Certificates;

                X509Certificate2Collection certsKeyEnc = certcol.Find(X509FindType.FindByKeyUsage,
                        X509KeyUsageFlags.KeyEncipherment, true);

                if (certsKeyEnc.Count > 0)
                {
                    m_btnExport.Enabled = true;
                }
                else
                {
                    m_btnExport.Enabled = false;
                }

                // "<Automatic>" is always item 0, which UpdateValues relies on as its fallback.
                m_cbCert.Items.Add("<Automatic>");

                if (certsKeyEnc.Count > 0)
                {
                    // When at least one certificate qualifies, every certificate in the store is
                    // listed by its simple name, not just the ones that qualify.
                    foreach (X509Certificate2 cert in certcol)
                    {
                        string commonName = cert.GetNameInfo(X509NameType.SimpleName, false);
                        m_cbCert.Items.Add(commonName);
                    }
                }

                store.Close();

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormConfig));
            this.m_btnStart = new System.Windows.Forms.Button();
            this.m_btnStop = new System.Windows.Forms.Button();
            this.m_grpService = new System.Windows.Forms.GroupBox();
            this.m_grpConf = new System.Windows.Forms.GroupBox();
            this.m_btnDefault = new System.Windows.Forms.Button();
            this.m_textServer = new System.Windows.Forms.TextBox();
            this.m_textPort = new System.Windows.Forms.TextBox();
            this.m_textValid = new System.Windows.Forms.TextBox();
            this.m_labelValidSeconds = new System.Windows.Forms.Label();
            this.m_labelServer = new System.Windows.Forms.Label();
            this.m_labelPort = new System.Windows.Forms.Label();
            this.m_labelValid = new System.Windows.Forms.Label();
            this.m_labelMode = new System.Windows.Forms.Label();
            this.m_cbMode = new System.Windows.Forms.ComboBox();
            this.m_labelCert = new System.Windows.Forms.Label();
            this.m_cbCert = new System.Windows.Forms.ComboBox();
            this.m_btnApply = new System.Windows.Forms.Button();
            this.m_grpCert = new System.Windows.Forms.GroupBox();
            this.m_btnExport = new System.Windows.Forms.Button();
            this.m_grpDB = new System.Windows.Forms.GroupBox();
            this.m_btnClear = new System.Windows.Forms.Button();
            this.m_btnView = new System.Windows.Forms.Button();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.m_grpService.SuspendLayout();
            this.m_grpConf.SuspendLayout();
            this.m_grpCert.SuspendLayout();
            this.m_grpDB.SuspendLayout();
            this.menuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_btnStart
            // 
            this.m_btnStart.Enabled = false;
            this.m_btnStart.Location = new System.Drawing.Point(28, 19);
            this.m_btnStart.Name = "m_btnStart";
            this.m_btnStart.Size = new System.Drawing.Size(75, 23);
            this.m_btnStart.TabIndex = 0;
            this.m_btnStart.Text = "&Start";
            this.m_btnStart.UseVisualStyleBackColor = true;
            this.m_btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // m_btnStop
            // 
            this.m_btnStop.Enabled = false;
            this.m_btnStop.Location = new System.Drawing.Point(130, 19);
            this.m_btnStop.Name = "m_btnStop";
            this.m_btnStop.Size = new System.Drawing.Size(75, 23);
            this.m_btnStop.TabIndex = 1;
            this.m_btnStop.Text = "S&top";
            this.m_btnStop.UseVisualStyleBackColor = true;
            this.m_btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // m_grpService
            // 
            this.m_grpService.Controls.Add(this.m_btnStart);
            this.m_grpService.Controls.Add(this.m_btnStop);
            this.m_grpService.Location = new System.Drawing.Point(291, 27);
            this.m_grpService.Name = "m_grpService";
            this.m_grpService.Size = new System.Drawing.Size(219, 52);
            this.m_grpService.TabIndex = 1;
            this.m_grpService.TabStop = false;
            this.m_grpService.Text = "Service";
            // 
            // m_grpConf
            // 
            this.m_grpConf.Controls.Add(this.m_labelCert);
            this.m_grpConf.Controls.Add(this.m_cbCert);
            this.m_grpConf.Controls.Add(this.m_btnDefault);
            this.m_grpConf.Controls.Add(this.m_textServer);
            this.m_grpConf.Controls.Add(this.m_textPort);
            this.m_grpConf.Controls.Add(this.m_textValid);
            this.m_grpConf.Controls.Add(this.m_labelValidSeconds);
            this.m_grpConf.Controls.Add(this.m_labelServer);
            this.m_grpConf.Controls.Add(this.m_labelPort);
            this.m_grpConf.Controls.Add(this.m_labelValid);
            this.m_grpConf.Controls.Add(this.m_labelMode);
            this.m_grpConf.Controls.Add(this.m_cbMode);
            this.m_grpConf.Controls.Add(this.m_btnApply);
            this.m_grpConf.Location = new System.Drawing.Point(13, 27);
            this.m_grpConf.Name = "m_grpConf";
            this.m_grpConf.Size = new System.Drawing.Size(272, 205);
            this.m_grpConf.TabIndex = 0;
            this.m_grpConf.TabStop = false;
            this.m_grpConf.Text = "Configuration";
            // 
            // m_btnDefault
            // 
            this.m_btnDefault.Location = new System.Drawing.Point(45, 170);
            this.m_btnDefault.Name = "m_btnDefault";
            this.m_btnDefault.Size = new System.Drawing.Size(75, 23);
            this.m_btnDefault.TabIndex = 10;
            this.m_btnDefault.Text = "&Default";
            this.m_btnDefault.UseVisualStyleBackColor = true;
            this.m_btnDefault.Click += new System.EventHandler(this.btnDefault_Click);
            // 
            // m_textServer
            // 
            this.m_textServer.Location = new System.Drawing.Point(83, 128);
            this.m_textServer.Name = "m_textServer";
            this.m_textServer.Size = new System.Drawing.Size(183, 21);
            this.m_textServer.TabIndex = 8;
            this.m_textServer.TextChanged += new System.EventHandler(this.textServer_TextChanged);
            // 
            // m_textPort
            // 
            this.m_textPort.Location = new System.Drawing.Point(83, 101);
            this.m_textPort.MaxLength = 5;
            this.m_textPort.Name = "m_textPort";
            this.m_textPort.Size = new System.Drawing.Size(68, 21);
            this.m_textPort.TabIndex = 6;
            this.m_textPort.TextChanged += new System.EventHandler(this.textPort_TextChanged);
            // 
            // m_textValid
            // 
            this.m_textValid.Location = new System.Drawing.Point(83, 74);
            this.m_textValid.MaxLength = 5;
            this.m_textValid.Name = "m_textValid";
            this.m_textValid.Size = new System.Drawing.Size(68, 21);
            this.m_textValid.TabIndex = 3;
            this.m_textValid.TextChanged += new System.EventHandler(this.textValid_TextChanged);
            // 
            // m_labelValidSeconds
            // 
            this.m_labelValidSeconds.AutoSize = true;
            this.m_labelValidSeconds.Location = new System.Drawing.Point(157, 77);
            this.m_labelValidSeconds.Name = "m_labelValidSeconds";
            this.m_labelValidSeconds.Size = new System.Drawing.Size(46, 13);
            this.m_labelValidSeconds.TabIndex = 4;
            this.m_labelValidSeconds.Text = "seconds";
            this.m_labelValidSeconds.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // m_labelServer
            // 
            this.m_labelServer.AutoSize = true;
            this.m_labelServer.Location = new System.Drawing.Point(36, 131);
            this.m_labelServer.Name = "m_labelServer";
            this.m_labelServer.Size = new System.Drawing.Size(43, 13);
            this.m_labelServer.TabIndex = 7;
            this.m_labelServer.Text = "Server:";
            this.m_labelServer.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // m_labelPort
            // 
            this.m_labelPort.AutoSize = true;
            this.m_labelPort.Location = new System.Drawing.Point(50, 104);
            this.m_labelPort.Name = "m_labelPort";
            this.m_labelPort.Size = new System.Drawing.Size(31, 13);
            this.m_labelPort.TabIndex = 5;
            this.m_labelPort.Text = "Port:";
            this.m_labelPort.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // m_labelValid
            // 
            this.m_labelValid.AutoSize = true;
            this.m_labelValid.Location = new System.Drawing.Point(3, 77);
            this.m_labelValid.Name = "m_labelValid";
            this.m_labelValid.Size = new System.Drawing.Size(77, 13);
            this.m_labelValid.TabIndex = 2;
            this.m_labelValid.Text = "Valid Duration:";
            this.m_labelValid.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // m_labelMode
            // 
            this.m_labelMode.AutoSize = true;
            this.m_labelMode.Location = new System.Drawing.Point(42, 22);
            this.m_labelMode.Name = "m_labelMode";
            this.m_labelMode.Size = new System.Drawing.Size(37, 13);
            this.m_labelMode.TabIndex = 0;
            this.m_labelMode.Text = "Mode:";
            this.m_labelMode.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // m_cbMode
            // 
            this.m_cbMode.FormattingEnabled = true;
            this.m_cbMode.Items.AddRange(new object[] {
            "Client",
            "Server"});
            this.m_cbMode.Location = new System.Drawing.Point(83, 19);
            this.m_cbMode.Name = "m_cbMode";
            this.m_cbMode.Size = new System.Drawing.Size(68, 21);
            this.m_cbMode.TabIndex = 1;
            this.m_cbMode.SelectedIndexChanged += new System.EventHandler(this.cbMode_SelectedIndexChanged);
            // 
            // m_btnApply
            // 
            this.m_btnApply.Location = new System.Drawing.Point(147, 170);
            this.m_btnApply.Name = "m_btnApply";
            this.m_btnApply.Size = new System.Drawing.Size(75, 23);
            this.m_btnApply.TabIndex = 9;
            this.m_btnApply.Text = "&Apply";
            this.m_btnApply.UseVisualStyleBackColor = true;
            this.m_btnApply.Click += new System.EventHandler(this.btnApply_Click);
            // 
            // m_grpCert
            // 
            this.m_grpCert.Controls.Add(this.m_btnExport);
            this.m_grpCert.Location = new System.Drawing.Point(291, 85);
            this.m_grpCert.Name = "m_grpCert";
            this.m_grpCert.Size = new System.Drawing.Size(219, 56);
            this.m_grpCert.TabIndex = 2;
            this.m_grpCert.TabStop = false;
            this.m_grpCert.Text = "Certificate";
            // 
            // m_btnExport
            // 
            this.m_btnExport.Location = new System.Drawing.Point(28, 21);
            this.m_btnExport.Name = "m_btnExport";
            this.m_btnExport.Size = new System.Drawing.Size(75, 23);
            this.m_btnExport.TabIndex = 0;
            this.m_btnExport.Text = "&Export...";
            this.m_btnExport.UseVisualStyleBackColor = true;
            this.m_btnExport.Click += new System.EventHandler(this.m_btnExport_Click);
            // 
            // m_grpDB
            // 
            this.m_grpDB.Controls.Add(this.m_btnClear);
            this.m_grpDB.Controls.Add(this.m_btnView);
            this.m_grpDB.Location = new System.Drawing.Point(291, 147);
            this.m_grpDB.Name = "m_grpDB";
            this.m_grpDB.Size = new System.Drawing.Size(219, 85);
            this.m_grpDB.TabIndex = 3;
            this.m_grpDB.TabStop = false;
            this.m_grpDB.Text = "Database";
            // 
            // m_btnClear
            // 
            this.m_btnClear.Enabled = false;
            this.m_btnClear.Location = new System.Drawing.Point(28, 50);
            this.m_btnClear.Name = "m_btnClear";
            this.m_btnClear.Size = new System.Drawing.Size(75, 23);
            this.m_btnClear.TabIndex = 1;
            this.m_btnClear.Text = "&Clear";
            this.m_btnClear.UseVisualStyleBackColor = true;
            this.m_btnClear.Click += new System.EventHandler(this.m_btnClear_Click);
            // 
            // m_btnView
            // 
            this.m_btnView.Enabled = false;
            this.m_btnView.Location = new System.Drawing.Point(28, 21);
            this.m_btnView.Name = "m_btnView";
            this.m_btnView.Size = new System.Drawing.Size(176, 23);
            this.m_btnView.TabIndex = 0;
            this.m_btnView.Text = "S&how Contents in Event Log";
            this.m_btnView.UseVisualStyleBackColor = true;
            this.m_btnView.Click += new System.EventHandler(this.m_btnView_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "&Help";
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            this.aboutToolStripMenuItem.Text = "&About";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // menuStrip
            // 
            this.menuStrip.BackColor = System.Drawing.SystemColors.ControlLight;
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.helpToolStripMenuItem});
            this.menuStrip.Location = new System.Drawing.Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.menuStrip.Size = new System.Drawing.Size(522, 24);
            this.menuStrip.TabIndex = 4;
            this.menuStrip.Text = "menuStrip";
            // 
            // m_cbCert
            // 
            this.m_cbCert.FormattingEnabled = true;
            this.m_cbCert.Location = new System.Drawing.Point(83, 47);
            this.m_cbCert.Name = "m_cbCert";
            this.m_cbCert.Size = new System.Drawing.Size(183, 21);
            this.m_cbCert.TabIndex = 11;
            this.m_cbCert.SelectedIndexChanged += new System.EventHandler(this.cbCert_SelectedIndexChanged);
            // 
            // m_labelCert
            // 
            this.m_labelCert.AutoSize = true;
            this.m_labelCert.Location = new System.Drawing.Point(16, 50);
            this.m_labelCert.Name = "m_labelCert";
            this.m_labelCert.Size = new System.Drawing.Size(61, 13);
            this.m_labelCert.TabIndex = 12;
            this.m_labelCert.Text = "Certificate:";
            this.m_labelCert.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // FormConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(522, 242);
            this.Controls.Add(this.m_grpDB);
            this.Controls.Add(this.m_grpCert);
            this.Controls.Add(this.m_grpConf);
            this.Controls.Add(this.m_grpService);
            this.Controls.Add(this.menuStrip);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip;
            this.MaximizeBox = false;
            this.Name = "FormConfig";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "GTA SSOAuth Configuration";
            this.m_grpService.ResumeLayout(false);
            this.m_grpConf.ResumeLayout(false);
            this.m_grpConf.PerformLayout();
            this.m_grpCert.ResumeLayout(false);
            this.m_grpDB.ResumeLayout(false);
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private void btnStart_Click(object sender, EventArgs e)
        {
            // The buttons change only when the controller reports success; after a failure they
            // stay as they were.
            if (controller.bServiceStart() == true)
            {
                m_btnStart.Enabled = false;
                m_btnStop.Enabled = true;
                m_btnView.Enabled = true;
                m_btnClear.Enabled = true;
            }
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            if (controller.bServiceStop() == true)
            {
                m_btnStart.Enabled = true;
                m_btnStop.Enabled = false;
                m_btnView.Enabled = false;
                m_btnClear.Enabled = false;
            }
        }

        private void btnApply_Click(object sender, EventArgs e)
        {
            UInt16 uValid, uPort;
            string sFile = m_sRelativePath + "GTA-SSOAuth.conf";

            // Disabled first so a second Apply needs a new edit; the handlers re-enable it.
            m_btnApply.Enabled = false;

            // Text that is not a number from 0 to 65535 fails to parse and leaves the earlier
            // value in ConfigFile; for example "8080" is stored, but "70000" or "" changes
            // nothing.
            if (UInt16.TryParse(m_textPort.Text, out uPort) == true)
            {
                configFile.Port(uPort);
            }

            // The same 16-bit limit caps the valid duration at 65535 seconds.
            if (UInt16.TryParse(m_textValid.Text, out uValid) == true)
            {
                configFile.ValidDuration(uValid);
            }

            configFile.RemoteAddress(m_textServer.Text);
            configFile.CertSubject(m_cbCert.SelectedItem.ToString());

            // A running service is stopped before the file is written and started again
            // afterwards, so it reads the new settings. A stopped service stays stopped.
            bool bRunning = false;
            if (m_bServiceInstalled == true)
            {
                // Both service buttons stay disabled while the service is stopped and restarted,
                // so no click can come in between.
                m_btnStart.Enabled = false;
                m_btnStop.Enabled = false;

                bRunning = controller.IsServiceRunning();
                if (bRunning == true)
                {
                    controller.bServiceStop();
                }
            }

            configFile.vWriteConfiguration(sFile);

            if (m_bServiceInstalled == true)
            {
                // The button state is taken from the restart result; if the service was not
                // running, or the restart failed, the form shows it as stopped.
                if (bRunning == true && controller.bServiceStart() == true)
                {
                    m_btnStart.Enabled = false;
                    m_btnStop.Enabled = true;
                    m_btnView.Enabled = true;
                    m_btnClear.Enabled = true;
                }
                else
                {
                    m_btnStart.Enabled = true;
                    m_btnStop.Enabled = false;
                    m_btnView.Enabled = false;
                    m_btnClear.Enabled = false;
                }
            }
        }

        private void cbMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Compares case-insensitively with "server", so the Client entry and anything else
            // select client mode.
            bool bValue = m_cbMode.SelectedItem.ToString().ToLower().CompareTo("server") == 0;

            // The new mode goes into ConfigFile at once but is saved only when Apply writes the
            // file.
            configFile.ModeServer(bValue);

            if (bValue)
            {
                m_labelServer.Hide();
                m_textServer.Hide();
            }
            else
            {
                m_labelServer.Show();
                m_textServer.Show();
            }

            m_btnApply.Enabled = true;
        }

        private void cbCert_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Whatever is selected, including "<Automatic>", becomes the subject that Export and
            // Apply use.
            configFile.CertSubject(m_cbCert.SelectedItem.ToString());
            m_btnApply.Enabled = true;
        }

        private void textValid_TextChanged(object sender, EventArgs e)
        {
            m_btnApply.Enabled = true;
        }

        private void textPort_TextChanged(object sender, EventArgs e)
        {
            m_btnApply.Enabled = true;
        }

        private void textServer_TextChanged(object sender, EventArgs e)
        {
            m_btnApply.Enabled = true;
        }

        private void btnDefault_Click(object sender, EventArgs e)
        {
            // Resets ConfigFile and refreshes the controls; nothing is written until Apply.
            configFile.vDefault();
            UpdateValues();
            m_btnApply.Enabled = true;
        }

        private void m_btnExport_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog;
            Stream myStream;

            try
            {

                // Opens the store again instead of keeping the handle from vFindServerCert.
                X509Store store = new X509Store(StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);

                X509Certificate2Collection certcol = store.Certificates;

                X509Certificate2Collection certsKeyEnc = certcol.Find(X509FindType.FindByKeyUsage,
                        X509KeyUsageFlags.KeyEncipherment, true);

                if (certsKeyEnc.Count > 0)
                {
                    /* export certificate to file */
                    foreach (X509Certificate2 cert in certcol)
                    {
                        string commonName = cert.GetNameInfo(X509NameType.SimpleName, false);

                        // Each certificate whose simple name equals the configured subject,
                        // ignoring case, gets its own save dialog; an empty subject or
                        // "<Automatic>" matches nothing.
                        if (String.IsNullOrEmpty(configFile.CertSubject()) == false &&
                            String.Compare(configFile.CertSubject(), commonName, true) == 0)
                        {
                            saveFileDialog = new SaveFileDialog();
                            saveFileDialog.Filter = "DER Encoded Binary X.509 (*.cer)|*.cer|All files (*.*)|*.*";

                            if (saveFileDialog.ShowDialog() == DialogResult.OK)
                            {
                                myStream = saveFileDialog.OpenFile();

                                if (myStream != null)
                                {
                                    // X509ContentType.Cert gives DER bytes holding only the
                                    // certificate and public key, matching the .cer filter.
                                    byte[] byteCert = cert.Export(X509ContentType.Cert);
                                    myStream.Write(byteCert, 0, byteCert.Length);
                                    myStream.Close();
                                }
                            }

                            saveFileDialog.Dispose();
                        }
                    }
                }
                store.Close();
            }
            catch (Exception)
            {
            }


        }

        private void m_btnView_Click(object sender, EventArgs e)
        {
            // The result is ignored; this button and Clear are enabled only while the service
            // runs.
            controller.bDumpDictionary();
        }

        private void m_btnClear_Click(object sender, EventArgs e)
        {
            controller.bClearDictionary();
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AboutBox dlgAbout = new AboutBox();

            dlgAbout.ShowDialog();
        }
    }
}
