#pragma warning disable 1591

using System;
using System.Drawing;
using System.Windows.Forms;
using InstantSoftphone;

namespace PlayerNM
{
    partial class Player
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Player));
            this.Flash = new AxShockwaveFlashObjects.AxShockwaveFlash();
            this.timerCall = new System.Windows.Forms.Timer(this.components);
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.button1 = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.button2 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.button4 = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.Flash)).BeginInit();
            this.SuspendLayout();
            // 
            // timerCall
            // 
            this.timerCall.Tick += new System.EventHandler(this.timerCall_Tick_1);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(706, 73);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 1;
            this.button1.Text = "Registra";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Visible = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(453, 217);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(362, 181);
            this.textBox1.TabIndex = 2;
            this.textBox1.Visible = false;
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(706, 102);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 3;
            this.button2.Text = "Chiama";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Visible = false;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(706, 131);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(75, 23);
            this.button3.TabIndex = 4;
            this.button3.Text = "Rispondi";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Visible = false;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(706, 160);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(75, 23);
            this.button4.TabIndex = 5;
            this.button4.Text = "Chiudi";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Visible = false;
            this.button4.Click += new System.EventHandler(this.button4_Click);
            // 
            // Flash
            // 
            this.Flash.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Flash.Enabled = true;
            this.Flash.Location = new System.Drawing.Point(0, 0);
            this.Flash.Name = "Flash";
            this.Flash.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("Flash.OcxState")));
            this.Flash.Size = new System.Drawing.Size(924, 489);
            this.Flash.TabIndex = 0;
            // 
            // Player
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(924, 489);
            this.Controls.Add(this.button4);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.Flash);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Player";
            this.Text = "Player";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Player_FormClosing);
            this.Load += new System.EventHandler(this.Player_Load);
            this.ResizeBegin += new System.EventHandler(this.Player_ResizeBegin);
            this.Resize += new System.EventHandler(this.Player_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.Flash)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private AxShockwaveFlashObjects.AxShockwaveFlash Flash;
        public static string localDir_old = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\ErgoPlayer";
        public static string localDir = System.IO.Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).FullName + System.IO.Path.DirectorySeparatorChar + "Configuration";
        private bool first_time = false;
        private string currentDir = "";
        private bool appReady = false;
        private bool swfReady = false;
        private bool player = true;
        private bool use_connection = true;
        private bool platformUnix = false;

        private bool license_sip = false;
        private bool license_cameras = true;
        private bool license_reports = true;

        private bool sip_initialized = false;

        private bool gui_available = false;

        private System.Windows.Forms.Timer timerCall;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Button button4;

        internal InstantSoftphone.SipPhone phone = null;
        private bool displayDebug = false;

        private bool register = false;
        private bool use_sip = false;
        public int ringtone_opt = 0;

        private string core_conf_path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + 
                                        System.IO.Path.DirectorySeparatorChar + "ElriVex" + 
                                        System.IO.Path.DirectorySeparatorChar + "ElrivexCore" + 
                                        System.IO.Path.DirectorySeparatorChar + "CoreConfigurator.exe";

        #region Player Account
        public struct ACCOUNT_SETTINGS
        {
            public SERVER_SETTINGS          serverSettings;
            public FORWARD_SETTINGS         forwardSettings;
            public ASTERISK_RECORDING_SETTINGS  callRecordingSettings;
            public bool bCallWaitingIsEnabled;
        }
        public struct SERVER_SETTINGS
        {
            public string strUserName;
            public string strPassword;
            public string strSipRegisterar;
            public string strTransport;
        }
        public struct FORWARD_SETTINGS
        {
            public bool     bAlwaysForward;
            public bool     bNoAnswerForward;
            public bool     bOnBusyForward;
            public string   strAlwaysForwardURI;
            public string   strNoAnswerForwardURI;
            public string   strOnBusyForwardURI;
            public Int16    shNoAnswerPeriod;
        }
        public struct ASTERISK_RECORDING_SETTINGS
        {
            public string   strSpoolDirSambaShareName;
            public string   strSambaWindowsUserName;
            public string   strSambaPassword;
            public string   strManagerUserName;
            public string   strManagerPassword;
            public string   strRecordingPath;
        }


        public static ACCOUNT_SETTINGS m_sipAccount;
        #endregion

        public Player(string[] args)
        {
            hThisWnd = GetForegroundWindow();

            int p = (int)Environment.OSVersion.Platform;
            platformUnix = (p == 4) || (p == 6) || (p == 128);
                       
            app_path = System.IO.Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).FullName;
            SerialEncPath = app_path + System.IO.Path.DirectorySeparatorChar + "__1.enc";
            GuiEncPath = app_path + System.IO.Path.DirectorySeparatorChar + "lic.lic";

            LicCore();
  
            cntDebugShell = new ConnectionDebug();
            if (args!=null)
            {
                if (args.Length == 0)
                {
                    FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                }
                else
                {
                    FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
                }
            }

            if (System.IO.Directory.Exists(localDir_old))
            {
                if (System.IO.Directory.Exists(localDir))
                {
                    try
                    {
                        System.IO.Directory.Delete(localDir, true);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show("Error: " + ex.Message);
                    }
                }
                System.IO.Directory.CreateDirectory(localDir);

                string[] files = System.IO.Directory.GetFiles(localDir_old);
                foreach (string file_name in files)
                {
                    System.IO.File.Copy(file_name, localDir + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileName(file_name));
                }

                try
                {
                    System.IO.Directory.Delete(localDir_old, true);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show("Error: " + ex.Message);
                }
            }
            
            if (args.Length > 0)	
            {
                if (args[0] == "reload")
                {
                    if (System.IO.Directory.Exists(localDir))
                        System.IO.Directory.Delete(localDir, true);

                    Environment.Exit(1);
                    return;
                }

                if (args[0] == "load")
                {
                    if (args.Length > 1)
                    {
                        if (System.IO.File.Exists(args[1]))
                        {
                            LoadProjectFile(args[1], false);
                        }
                    }
                }

                if (args[0] == "load_d")
                {
                    if (args.Length > 1)
                    {
                        if (System.IO.File.Exists(args[1]))
                        {
                            LoadProjectFile(args[1], false, true);
                            try
                            {
                                System.IO.File.Delete(args[1]);
                            }
                            catch (Exception ex)
                            {
                                System.Windows.Forms.MessageBox.Show("Error: " + ex.Message);
                            }
                        }
                    }
                }
            }
			

            InitializeComponent();

            timerCall.Interval = 120000;
            timerCall.Stop();

            mRecreateAllExecutableResources();
            loadFlash();
        }

        private void initCitofono()
        {
            if (!sip_initialized)
            {
                displayNotifyMsg("********INITIALIZING INTERCOM***********");
                InitializeSipVariablesSipek();
                sip_initialized = SIPRegisterSipek();
            }
        }

        private void loadFlash()
        {           
            full_screen = true;

            #region cfg_server.xml
            if (System.IO.File.Exists(localDir + System.IO.Path.DirectorySeparatorChar + "cfg_server.xml"))
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(localDir + System.IO.Path.DirectorySeparatorChar + "cfg_server.xml");

                if (doc.DocumentElement.GetElementsByTagName("CurrentUser").Count > 0)
                {
                    if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["full_screen"] != null)
                        if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["full_screen"].Value == "0")
                            full_screen = false;
                        else full_screen = true;
                    
                    //CITOFONIA SIP
                    if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_client"] != null)
                        if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_client"].Value == "1")
                        {
                            use_sip = true;
                            
                            if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["register"] != null)
                            {
                                if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["register"].Value == "1")
                                {
                                    if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_username"] != null)
                                        m_sipAccount.serverSettings.strUserName = doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_username"].Value;
                                    if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_password"] != null)
                                        m_sipAccount.serverSettings.strPassword = doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_password"].Value;
                                    if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_pbx_ip"] != null)
                                        m_sipAccount.serverSettings.strSipRegisterar = doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_pbx_ip"].Value;
                                    if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_pbx_port"] != null)
                                        if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_pbx_port"].Value != "0")
                                            m_sipAccount.serverSettings.strSipRegisterar = m_sipAccount.serverSettings.strSipRegisterar + ":" + doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_pbx_port"].Value;
                                    m_sipAccount.serverSettings.strTransport = "TCP";
                                    register = true;
                                }
                            }
                            else
                            {

                                if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_username"] != null)
                                    m_sipAccount.serverSettings.strUserName = doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_username"].Value;
                                if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_password"] != null)
                                    m_sipAccount.serverSettings.strPassword = doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_password"].Value;
                                if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_pbx_ip"] != null)
                                    m_sipAccount.serverSettings.strSipRegisterar = doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_pbx_ip"].Value;
                                if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_pbx_port"] != null)
                                    if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_pbx_port"].Value != "0")
                                        m_sipAccount.serverSettings.strSipRegisterar = m_sipAccount.serverSettings.strSipRegisterar + ":" + doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_pbx_port"].Value;
                                m_sipAccount.serverSettings.strTransport = "TCP";

                                register = true;

                            }
                            ringtone_opt = 0;
                            if (doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_ringtone"] != null) ringtone_opt = Int32.Parse(doc.DocumentElement.GetElementsByTagName("CurrentUser")[0].Attributes["sip_ringtone"].Value);
                        }
                }
            }
            #endregion

            Size sz = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Size; //NB uso primary x escluderae schermo interno notebook (se ext monitor)
            double best_ratio = 4.0 / 3.0;
            real_ratio = (double)sz.Width / sz.Height;

            if (full_screen)
            {
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                Size = sz;
            }
            else
            {
                if (real_ratio > best_ratio)
                    Size = new System.Drawing.Size( (int)(sz.Width * 0.8), (int) (sz.Width * 0.8 / real_ratio));
                else Size = new System.Drawing.Size((int)(sz.Width * 0.8), (int)(sz.Height * 0.8));
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            }

            Flash.BringToFront();
            Location = new System.Drawing.Point(0, 0);
            Flash.Location = new System.Drawing.Point(0, 0);
            Flash.Size = Size;

            Flash.LoadMovie(0, System.Windows.Forms.Application.StartupPath + "\\base");

            proxy = new Flash.External.ExternalInterfaceProxy(Flash);
            proxy.ExternalInterfaceCall += new Flash.External.ExternalInterfaceCallEventHandler(proxy_ExternalInterfaceCall);

            appReady = true;
        }

        private void mRecreateAllExecutableResources()
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();            

            string[] names = assembly.GetManifestResourceNames();

            foreach (string name in names)
            {
                if (name.EndsWith("Calendario.swf"))
                {
                    string cal_swf;
                    cal_swf = System.Windows.Forms.Application.StartupPath + System.IO.Path.DirectorySeparatorChar + "calendar";
                    if (!System.IO.Directory.Exists(cal_swf))
                    {
                        System.IO.DirectoryInfo di;
                        di = System.IO.Directory.CreateDirectory(cal_swf);
                        di.Attributes = System.IO.FileAttributes.Hidden | System.IO.FileAttributes.Directory;
                    }
                    cal_swf +=  System.IO.Path.DirectorySeparatorChar + "Calendario.swf";
                    System.IO.FileInfo info = new System.IO.FileInfo(cal_swf);
                    System.IO.FileStream fileOutputStream = info.OpenWrite();
                    fileOutputStream.SetLength(0);
                    System.IO.Stream stream = assembly.GetManifestResourceStream(name);

                    byte[] buffer = new byte[4096];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fileOutputStream.Write(buffer, 0, read);
                    }

                    fileOutputStream.Close();
                    stream.Close();
                    System.IO.File.SetAttributes(cal_swf, System.IO.FileAttributes.Hidden);
                }
                else if (name.EndsWith(".swf"))
                {
                    string bas = System.Windows.Forms.Application.StartupPath + System.IO.Path.DirectorySeparatorChar + "base";
                    System.IO.FileInfo info = new System.IO.FileInfo(bas);
                    System.IO.FileStream fileOutputStream = info.OpenWrite();
                    fileOutputStream.SetLength(0);
                    System.IO.Stream stream = assembly.GetManifestResourceStream(name);

                    byte[] buffer = new byte[4096];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fileOutputStream.Write(buffer, 0, read);
                    }

                    fileOutputStream.Close();
                    stream.Close();
                    System.IO.File.SetAttributes(bas, System.IO.FileAttributes.Hidden);
                }
            }
        }

        private object proxy_ExternalInterfaceCall(object sender, Flash.External.ExternalInterfaceCallEventArgs e)
        {
            switch (e.FunctionCall.FunctionName)
            {
                case "isReady":
                    return this.isReady();
                case "setSWFIsReady":
                    this.setSWFIsReady();
                    return null;
                case "isPlayer":
                    return this.isPlayer();
                case "getLanguage":
                    return this.CurrentLanguage();
                case "useConnection":
                    return this.useConnection();
                case "getCurrentDir":
                    return this.getCurrentDir();
                case "trace":
                    return null;
                case "tracecnt":
                    return null;
                case "FROM_UI_SelectFunction":
                    return null;
                case "FROM_UI_Start_Talk":
                    if (phone != null)
                    {
                        phone.AnswerLastCall();
                        timerCall.Start();
                    }
                    return null;
                case "FROM_UI_Stop_Talk":
                    if (phone != null)
                    {
                        phone.HangUpLastCall();
                        timerCall.Stop();
                    }
                    return null;
                case "FROM_UI_CallNumber":
                    if (phone != null)
                    {
                        phone.HangUpLastCall();
                        phone.CallNumber(e.FunctionCall.Arguments[0].ToString());
                        timerCall.Start();
                    }
                    return null;
                case "FROM_UI_getGUID":
                    return this.playerID;

                case "FROM_UI_Update_Licenses":
                    if (((object[])e.FunctionCall.Arguments).Length >= 3)
                    {
                        license_sip = ((object[])e.FunctionCall.Arguments)[0].ToString() == "1" ? true : false;
                        if (license_sip)
                        {
                            if(use_sip)initCitofono();
                        }
                        license_cameras = ((object[])e.FunctionCall.Arguments)[1].ToString() == "1" ? true : false;
                        license_reports = ((object[])e.FunctionCall.Arguments)[2].ToString() == "1" ? true : false;
                    }
                    
                    return null;

                case "FROM_UI_Execute_MS_Command":
                    if (e.FunctionCall.Arguments.Length >= 1)
                    {
                        string fn = System.Uri.UnescapeDataString(e.FunctionCall.Arguments[0].ToString());

                        System.Diagnostics.Process process = new System.Diagnostics.Process();

                        // Configure the process using the StartInfo properties.
                        process.StartInfo.FileName = fn;
                        if (e.FunctionCall.Arguments.Length >=2)
                            if (e.FunctionCall.Arguments[1] != null)
                                process.StartInfo.Arguments = System.Uri.UnescapeDataString(e.FunctionCall.Arguments[1].ToString());
                            
                        process.StartInfo.UseShellExecute = true;
                        process.Start();
                    }
                    return null;
                
                case "close_app":
                    if (System.IO.File.Exists(core_conf_path))
                    {
                        OpenCoreConfigurator();
                        return null;
                    }
                    this.SendToBack();
                    return null;
                case "FROM_UI_Run_Settings":
                    OpenCoreConfigurator();
                    return null;
                // Check if Player can successfully open CoreConfigurator
                case "FROM_UI_checkSettings":
                    return System.IO.File.Exists(core_conf_path);
                default:
                    return null;
            }
        }

        private bool isPlayer()
        {
            return this.player;
        }

        private bool useConnection()
        {
            return this.use_connection;
        }

        private bool isReady()
        {
            return this.appReady;
        }

        private void OpenCoreConfigurator()
        {
            System.Diagnostics.Process process = this.get_process("CoreConfigurator", core_conf_path);
            if (process != null)
            {
                if (process.Responding)
                {
                    SetForegroundWindow(process.MainWindowHandle);
                }
                else
                {
                    //If a process has stopped responding, we kill it and start another
                    process.Kill();
                    RestartCoreConfigurator();
                }
            }
            else
            {
                RestartCoreConfigurator();
            }
        }

        private void RestartCoreConfigurator()
        {
            try
            {
                if (System.IO.File.Exists(core_conf_path))
                {
                    System.Diagnostics.Process process = new System.Diagnostics.Process();
                    process.StartInfo.FileName = core_conf_path;
                    process.StartInfo.UseShellExecute = true;
                    process.Start();
                }
            }
            catch
            {
            }
        }

        private System.Diagnostics.Process get_process(string name, string path)
        {
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(name);
            for (int i = 0; i < processes.Length; i++)
            {
                System.Diagnostics.Process process = processes[i];
                try
                {
                    if (process.ProcessName != "Idle" && process.ProcessName != "System")
                    {
                        if ((System.IO.Path.GetFullPath(process.MainModule.FileName.ToLowerInvariant()) == System.IO.Path.GetFullPath(path.ToLowerInvariant())))
                        {
                            return process;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        private string CurrentLanguage()
        {
            return System.Threading.Thread.CurrentThread.CurrentCulture.Name.Split('-')[0];
        }

        private void setSWFIsReady()
        {
            this.swfReady = true;
        }

        private string getCurrentDir()
        {
            if (System.IO.File.Exists(localDir + System.IO.Path.DirectorySeparatorChar + "cfg_server.xml"))
            {
                return localDir;
            }
            else
            {
                if (LoadProject()) return localDir;
                else
                {
                    if (System.IO.File.Exists(core_conf_path))
                    {
                        OpenCoreConfigurator();
                    }
                    Environment.Exit(0);
                    return null;
                }
            }
        }

        private bool LoadProject()
        {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.DefaultExt = "*.tou";
            ofd.Filter = "Elrivex Touch files|*.tou";
            ofd.InitialDirectory = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            ofd.Title = "Select Player project file...";
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (System.IO.File.Exists(ofd.FileName))
                {
                    LoadProjectFile(ofd.FileName, true);
                }
            }
            return false;
        }

        private void LoadProjectFile(string file_name, bool restart, bool delete_file = false)
        {
            try
            {
                if (System.IO.File.Exists(file_name))
                {
                    if (!Ionic.Zip.ZipFile.IsZipFile(file_name))
                    {
                        //Error
                        System.Windows.Forms.MessageBox.Show("Selected file is not a valid Player file! : "+file_name);
                        Environment.Exit(0);
                    }

                    string currentDir = localDir;
                    if (System.IO.Directory.Exists(currentDir))
                    {
                        System.IO.Directory.Delete(currentDir, true);
                    }
                    System.IO.Directory.CreateDirectory(currentDir);

                    Ionic.Zip.ZipFile zfile = Ionic.Zip.ZipFile.Read(file_name);

                    zfile.Password = "<ZIP_PASSWORD>";
                    zfile.FlattenFoldersOnExtract = true;
                    bool done = false;
                    int attempt = 0;
                    Ionic.Zip.ZipException z_excp = null;
                    while (!done && attempt < 2)
                    {
                        try
                        {
                            zfile.ExtractAll(currentDir, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                            done = true;
                        }
                        catch (Ionic.Zip.ZipException z)
                        {
                            z_excp = z;
                            attempt++;
                            zfile.Password = "<ZIP_PASSWORD_ALT>";
                        }
                        catch
                        {
                            zfile.Dispose();
                            throw;
                        }
                    }
                    zfile.Dispose();

                    if(done)
                    {
                        if(restart)
                        {
                            System.Windows.Forms.MessageBox.Show("Project imported successfully!");
                            System.Windows.Forms.Application.Restart();
                        }
                        else
                        {
                            if (delete_file) System.IO.File.Delete(file_name);
                            Environment.Exit(0);
                        }
                    }
                    else
                    {
                        throw z_excp;
                    }
                }
            }
            catch (Exception ex)
            {
                //Error
                System.Windows.Forms.MessageBox.Show("Error importing file! : "+ex.Message);
            }
        }

        private string app_path;
        private string playerID;
        private string playerIDGui;
        private IntPtr hThisWnd;

        //SIP CITOFONO
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool SystemParametersInfo(
           int uAction,
           int uParam,
           ref int lpvParam,
           int flags);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool SystemParametersInfo(
           int uAction,
           int uParam,
           ref bool lpvParam,
           int flags);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int PostMessage(
            IntPtr hWnd,
            int wMsg,
            int wParam,
            int lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr OpenDesktop(string hDesktop,
            int Flags,
            bool Inherit,
            uint DesiredAccess);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        private delegate bool EnumDesktopWindowsProc(IntPtr hDesktop, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool EnumDesktopWindows(IntPtr hDesktop,
            EnumDesktopWindowsProc callback,
            IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        public static bool GetScreenSaverActive()
        {
            bool isActive = false;
            SystemParametersInfo(0x0010, 0, ref isActive, 0);
            return isActive;
        }

        //Check if a screen save program is running
        public static bool GetScreenSaverRunning()
        {
            bool isRunning = false;
            SystemParametersInfo(0x0072, 0, ref isRunning, 0);
            return isRunning;
        }
        //Abort a screen saver currently running
        public static void KillScreenSaver()
        {
            TurnMonitorOn();
            // Try to close it gracefully on the screen-saver's desktop.
            IntPtr saver_desktop = OpenDesktop("Screen-saver", 0, false, 0x0081);

            if (saver_desktop != IntPtr.Zero)
            {
                EnumDesktopWindows(saver_desktop,
                    new EnumDesktopWindowsProc(KillScreenSaverFunc),
                    IntPtr.Zero);

                CloseDesktop(saver_desktop);
            }
            else     // Failed to use the screen-saver's private desktop.
            {  // Try posting a close message to the active window.
                PostMessage(GetForegroundWindow(), 0x0010, 0, 0);
            }
        }

        private static bool KillScreenSaverFunc(IntPtr hWnd, IntPtr lParam)
        {
            if (IsWindowVisible(hWnd))
                PostMessage(hWnd, 0x0010, 0, 0);
            return true;
        }

        public enum MonitorState
        {
            MonitorStateOn = -1,
            MonitorStateOff = 2,
            MonitorStateStandBy = 1
        }

        public void InitializeSipVariablesSipek()
        {
            phone = new InstantSoftphone.SipPhone();

            phone.wm = new InstantSoftphone.SipPhone.WriteMessageDel(this.displayNotifyMsg);
            phone.proxyCall = new InstantSoftphone.SipPhone.DelegateProxyCall(proxy.Call);

            phone.removeScreenSaverDelegate = new InstantSoftphone.SipPhone.DRemoveScreenSaver(this.removeScreenSaver);

            //READ SIP.TXT
            string sip_cfg_file = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "sip.txt");
            if (System.IO.File.Exists(sip_cfg_file))
            {
                System.IO.StreamReader file_with_sip_parameters = new System.IO.StreamReader(sip_cfg_file);

                string username = file_with_sip_parameters.ReadLine();
                string password = file_with_sip_parameters.ReadLine();
                string server = file_with_sip_parameters.ReadLine();
                string mode = file_with_sip_parameters.ReadLine();
                if (mode != null)
                    if (mode == "DEBUG") this.displayDebug = true;
                register = true;

                displayNotifyMsg("Intercom sip.txt file found");
                displayNotifyMsg("DEBUG enabled");


                //Setting the login information for the SIP account mapping
                //Username
                m_sipAccount.serverSettings.strUserName = username;
                //Password
                m_sipAccount.serverSettings.strPassword = password;
                //SIP registrar (server domain or ip address) + port too, if not the default port
                m_sipAccount.serverSettings.strSipRegisterar = server;
                //Transport
                m_sipAccount.serverSettings.strTransport = "UDP";

                file_with_sip_parameters.Close();
            }

            if (this.register)
                phone.SetRegistrationParameters(m_sipAccount.serverSettings.strUserName, m_sipAccount.serverSettings.strUserName, m_sipAccount.serverSettings.strPassword, m_sipAccount.serverSettings.strSipRegisterar);

        }

        /// <summary>
        /// Register to sip server
        /// </summary>
        public bool SIPRegisterSipek()
        {
            try
            {
                phone.RunSip(register);
                phone.setRingtone(ringtone_opt);
                return true;
            }
            catch (Exception e)
            {
                displayNotifyMsg("Intercom start failed: " + e.Message);
                phone.StopSip();
                return false;
            }
        }

        /// <summary>
        /// Unregister to sip server
        /// </summary>
        public bool SIPUnregisterSipek()
        {
            try
            {
                if (phone != null) phone.StopSip();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void removeScreenSaver()
        {
            if (!GetScreenSaverActive()) return;
            if (!GetScreenSaverRunning()) return;
            if (GetForegroundWindow() != hThisWnd) KillScreenSaver();   
        }

        private string SerialEncPath;
        private string GuiEncPath;
        private void LicCore()
        {
            //Determina CORE ID Valido per tutto l'utilizzo successivo
            if (System.IO.File.Exists(GuiEncPath))
            {
                try
                {
                    System.IO.StreamReader streamReader = new System.IO.StreamReader(GuiEncPath);
                    playerIDGui = streamReader.ReadLine();
                    System.IO.File.SetAttributes(GuiEncPath, System.IO.FileAttributes.ReadOnly | System.IO.FileAttributes.Hidden);
                    streamReader.Close();

                    byte[] b = new System.Guid(playerIDGui).ToByteArray();
                    int i = 0;

                    for (i = 0; i < b.Length; i++)
                    {
                        playerID += b[i].ToString("X2").ToLower();
                    }
                    for (i = 0; i < 4; i++)
                    {
                        playerID += ((byte)(b[i * 2] + b[(i * 2) + 1])).ToString("X2").ToLower();
                    }

                    gui_available = true;
                }
                catch (Exception ex)
                {
                    gui_available = false;
                }
            }
            System.Console.WriteLine("Server Serial : " + playerIDGui);

            string HWaddr = System.Environment.MachineName;
            bool licenza_non_valida = false;
            if (System.IO.File.Exists(SerialEncPath) && gui_available)
            {
                DateTime fileCreationTime = System.IO.File.GetLastWriteTime(SerialEncPath);
                //FILE SERIAL E DATA CREAZIONE CORE
                string pKey = Utilities.CriptoUtils.MD5c(HWaddr + '-' + fileCreationTime.ToLongDateString() + "-" + fileCreationTime.Hour.ToString() + fileCreationTime.Minute.ToString());
                System.IO.StreamReader streamReader = new System.IO.StreamReader(SerialEncPath);
                string readInEncryptingDateTime = streamReader.ReadLine();
                try
                {
                    if (Utilities.CriptoUtils.DecryptString(readInEncryptingDateTime, pKey) == playerID)
                    {
                        licenza_non_valida = false;
                    }
                    else
                    {
                        licenza_non_valida = true;
                    }
                }
                catch (Exception e)
                {
                    licenza_non_valida = true;
                }
                
                streamReader.Close();
            }
            else
            {
                CreateNewPlayerID(HWaddr);
            }

            if (licenza_non_valida)
            {
                CreateNewPlayerID(HWaddr);
            }
        }

        private bool CreateNewPlayerID(string HWaddr)
        {
            try
            {
                playerID = "";
                System.Guid gid = System.Guid.NewGuid();
                playerIDGui = gid.ToString("D");
                byte[] b = gid.ToByteArray();
                int i = 0;

                for (i = 0; i < b.Length; i++)
                {
                    playerID += b[i].ToString("X2").ToLower();
                }
                for (i = 0; i < 4; i++)
                {
                    playerID += ((byte)(b[i * 2] + b[(i * 2) + 1])).ToString("X2").ToLower();
                }

                //---------- SCRIVE LICENZA 
                if (System.IO.File.Exists(GuiEncPath)) System.IO.File.SetAttributes(GuiEncPath, System.IO.FileAttributes.Normal);
                System.IO.StreamWriter streamWriterGui = new System.IO.StreamWriter(GuiEncPath, false);
                streamWriterGui.WriteLine(gid);
                streamWriterGui.Close();
                System.IO.File.SetAttributes(GuiEncPath, System.IO.FileAttributes.ReadOnly | System.IO.FileAttributes.Hidden);


                //---------- SCRIVE CORE ID
                if (System.IO.File.Exists(SerialEncPath)) System.IO.File.SetAttributes(SerialEncPath, System.IO.FileAttributes.Normal);
                System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(SerialEncPath, false);
                DateTime now = System.DateTime.Now;

                while (now.Second > 50)
                {
                    System.Threading.Thread.Sleep(1000);
                    now = System.DateTime.Now;
                }

                string pKey = Utilities.CriptoUtils.MD5c(HWaddr + '-' + now.ToLongDateString() + "-" + now.Hour.ToString() + now.Minute.ToString());
                streamWriter.WriteLine(Utilities.CriptoUtils.EncryptString(playerID, pKey));
                streamWriter.Flush();
                streamWriter.Close();
                System.IO.File.SetAttributes(SerialEncPath, System.IO.FileAttributes.ReadOnly | System.IO.FileAttributes.Hidden);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }


#region EVENT HANDLERS 
        private void Player_FormClosing(object sender, FormClosingEventArgs e)
        {
            string bas = System.Windows.Forms.Application.StartupPath + System.IO.Path.DirectorySeparatorChar + "base";
            if(System.IO.File.Exists(bas))
            {
                System.IO.File.Delete(bas);
            }
            bas = System.Windows.Forms.Application.StartupPath + System.IO.Path.DirectorySeparatorChar + "calendar";
            if (System.IO.Directory.Exists(bas))
            {
                System.IO.Directory.Delete(bas, true);
            }

            SIPUnregisterSipek();
        }

        private void Player_Load(object sender, EventArgs e)
        {

        }
#endregion

        private void displayNotifyMsg(string msg)
        {

            this.cntDebugShell.putText("INTERCOM : " + msg, displayDebug);

        }

        #region TEST
        private void timerCall_Tick_1(object sender, EventArgs e)
        {
            try
            {
                timerCall.Stop();
                if(phone != null) phone.HangUpLastCall();
                proxy.Call("TO_UI_goToMainPage");
            }
            catch 
            {
            }

        }

        private void button1_Click(object sender, EventArgs e)
        {

        }

        private void button2_Click(object sender, EventArgs e)
        {

        }

        private void button3_Click(object sender, EventArgs e)
        {
        }

        private void button4_Click(object sender, EventArgs e)
        {
        }

        #endregion

        private bool full_screen = false;
        private int form_w = 0;
        private int form_h = 0;
        private double real_ratio = 0;
        private void Player_ResizeBegin(object sender, EventArgs e)
        {
            if (!full_screen)
            {
                form_w = ClientSize.Width;
                form_h = ClientSize.Height;
            }
        }

        private void Player_Resize(object sender, EventArgs e)
        {
            if (!full_screen)
            {
                if (WindowState == System.Windows.Forms.FormWindowState.Normal)
                {
                    if (ClientSize.Height < 200 || ClientSize.Width < 200)
                    {
                        ClientSize = new System.Drawing.Size(800, (int)(800 / real_ratio));
                    }
                    if (form_h == ClientSize.Height)
                        ClientSize = new System.Drawing.Size(ClientSize.Width, (int)(ClientSize.Width / real_ratio));
                    else if (form_w == ClientSize.Width)
                        ClientSize = new System.Drawing.Size((int)(ClientSize.Height * real_ratio), ClientSize.Height);
                    else ClientSize = new System.Drawing.Size(ClientSize.Width, (int)(ClientSize.Width / real_ratio));
                }
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern IntPtr GetForegroundWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SendMessage(int hWnd, int hMsg, int wParam, int lParam);

        private static void SetMonitorInState(MonitorState state)
        {
            SendMessage(0xFFFF, 0x0112, 0xF170, (int)state);
        }

        private static void TurnMonitorOn()
        {
            SetMonitorInState(MonitorState.MonitorStateOn);
        }

    }
}

#pragma warning restore 1591
