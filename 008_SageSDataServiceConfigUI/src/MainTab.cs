/*
 * Shows the service status and lists the endpoint entries, one row each with a check box that
 * turns remote access on or off through SDataControlConfigHelper.EnableAdapter. LoadAdapters
 * starts the flow: it shows the loading panel and fetches the website endpoint feed on a
 * background worker into the shared feed field. When the worker completes, the handler swaps the
 * panels and calls DisplayAdapters to build the rows. While loading, an animated image is redrawn
 * through ImageAnimator callbacks marshalled to the UI thread, and the Advanced button stays
 * disabled until the first load finishes.
 */
#region using

using System;
using System.Windows.Forms;
using Sage.Common.Syndication;
using Sage.SData.Service.Config.UI.Properties;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
using System.Drawing;

#endregion

namespace Sage.SData.Service.Config.UI
{
    public class MainTab : TabPage
    {
        /// <summary>
        /// Shared with every row pane and dialog opened from here, and read for IsServiceRunning
        /// each time the status text is refreshed.
        /// </summary>
        ServiceConfiguration oConfig;
        
        private Label lbSDataDescription;
        private LinkLabel lbSDescription2;
        private Button btnRestart;
        private TextBox tbStatus;
        private Label lbStatus;
        private LinkLabel lbStartStop;
        /// <summary>
        /// Running top offset for the next row in pnAdaptors; it is reset to 0 on each rebuild and
        /// advanced by each row's height.
        /// </summary>
        private int iNextItemYPos = 0;
        private Panel pnAdaptors;
        private Panel pnAdaptorsLoading;
        private Label lbPnAdaptorsLoading;
        private Label lbDesc2;
        private PictureBox pictureBox1;
        private Label lblNoAdaptors;
        /// <summary>
        /// ImageAnimator advances this bitmap's frames, and pictureBox1_Paint draws the current
        /// one.
        /// </summary>
        private Image imageLoading;
        bool fromTab = true;
        /// <summary>
        /// Written by the worker thread in bgWorker_DoWork and read on the UI thread in
        /// DisplayAdapters after the worker completes; it stays null until the first fetch returns.
        /// </summary>
        EndPointFeed feed = null;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Constructor
        public MainTab(ServiceConfiguration config)
        {
            InitializeComponent();
            oConfig = config;
            pnAdaptors.BackColor = Color.Transparent;
            pnAdaptors.Visible = false;
            // Kept disabled until DisplayAdapters runs, so advanced settings cannot be opened
            // before the first adapter load finishes.
            btnRestart.Enabled = false ;
            tbStatus.Text = oConfig.IsServiceRunning ? Resources.tbStatus_On : Resources.tbStatus_Off;
            if(!oConfig.IsServiceRunning)
            {
               
                lblNoAdaptors.Text = "SData service is stopped";
              
            }
            
            
        }
        #endregion

       
        protected override void OnLeave(EventArgs e)
        {                
            fromTab = true;
            base.OnLeave(e);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged (e);
        }

       

        /// <summary>
        /// Can be called again to refresh; each call uses a new worker, and the status text is
        /// re-read first so it matches the service state at refresh time.
        /// </summary>
        public void LoadAdapters()
        {
            System.Drawing.ImageAnimator.Animate(imageLoading, new EventHandler(Animate));
            tbStatus.Text = oConfig.IsServiceRunning ? Resources.tbStatus_On : Resources.tbStatus_Off;
            
            pnAdaptorsLoading.Visible = true;
            pnAdaptors.Visible = false;            
            

            BackgroundWorker bgWorker = new BackgroundWorker();
            bgWorker.DoWork += new DoWorkEventHandler(bgWorker_DoWork);
            bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgWorker_RunWorkerCompleted);

            // RunWorkerCompleted is raised on the starting thread when that thread has a UI
            // synchronization context, so the completion handler can touch controls directly.
            bgWorker.RunWorkerAsync();                       


        }

        public void DisableAdvancedButton()
        {
            
                btnRestart.Visible = false;

          
        }

        void bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {             
            pnAdaptorsLoading.Visible = false;
            System.Drawing.ImageAnimator.StopAnimate(imageLoading, new EventHandler(Animate));
            pnAdaptors.Visible = true;
            DisplayAdapters();
            if (e.Error != null)
            {
                MessageBox.Show(this, e.Error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void StopAnimate(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it only stores the result and leaves all control
        /// updates to the completion handler.
        /// </summary>
        void bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            feed = SDataControlConfigHelper.GetFeed(EndPointType.WebSite);
        }

        public class SAdaptorEntryPane: Panel
        {
            CheckBox cbActive;
            RadioButton rbOn;
            RadioButton rbOff;            
            Button bnDetails;
            Button bnTest;
            Label lbName;

            EndPointEntry entry;
            ServiceConfiguration oConfig;

            public SAdaptorEntryPane()
            {
                InitializeComponent();
            }

            /// <summary>
            /// The entry must be stored before InitializeComponent runs, because
            /// InitializeComponent reads entry.IsBrowsable to set the initial check states.
            /// </summary>
            public SAdaptorEntryPane(ServiceConfiguration config, EndPointEntry entry)
            {   
                this.entry = entry;
                oConfig = config;
                InitializeComponent();
                lbName.Text = entry.Description;
                bnTest.Enabled = rbOn.Checked;
                bnDetails.Enabled = rbOn.Checked;

                bnTest.Visible = false;
                
               
            }

            /// <summary>
            /// Lays out one row: the name label starts at x 0 (400 wide, clipped with an ellipsis),
            /// the check box sits at 405, and Details sits just right of it at 405 + 40 + 1 = 446.
            /// The radio buttons are built but hidden, Test is never added to Controls, and the
            /// pane's width ends 10 pixels past Details.
            /// </summary>
            public void InitializeComponent()
            {
                this.BackColor = Color.Transparent;
                
                lbName = new Label();
                lbName.Text = "";
                lbName.Location = new Point(0, 0);
                lbName.Size = new Size(400, 20);
                lbName.AutoSize = false;
                lbName.AutoEllipsis = true;
                lbName.TextAlign = ContentAlignment.MiddleLeft;

                rbOn = new RadioButton();
                rbOn.Location = new Point(290, 0);
                rbOn.Text = "On";
                rbOn.Size = new Size(40, 20);
                rbOn.Checked = entry.IsBrowsable;
                rbOn.CheckedChanged += new EventHandler(rb_CheckedChange);


                rbOff = new RadioButton();
                rbOff.Location = new Point(rbOn.Location.X+rbOn.Width+1, 0);
                rbOff.Text = "Off";
                rbOff.Size = new Size(40, 20);
                rbOff.Checked = !entry.IsBrowsable;
                rbOff.CheckedChanged += new EventHandler(rb_CheckedChange);
             
                cbActive = new CheckBox();
                cbActive.Location = new Point(405, 0);
                cbActive.Text = "On";
                cbActive.Size = new Size(40, 20);
                cbActive.BackColor = Color.Transparent;
                cbActive.Checked = entry.IsBrowsable;
                cbActive.CheckedChanged += new EventHandler(cb_CheckedChange);
                
                
                bnDetails = new Button();
                bnDetails.Text = "&Details";
                bnDetails.UseMnemonic = true;
                bnDetails.Location = new Point(cbActive.Location.X + cbActive.Width +1, 0);
               
                bnDetails.AutoSize = true;
                bnDetails.Click += new EventHandler(bnDetails_Click);

                bnTest = new Button();
                bnTest.Text = "Test";
                bnTest.Location = new Point(bnDetails.Location.X + bnDetails.Width + 1, 0);
                bnTest.AutoSize = true;

                this.Controls.Add(rbOn);
                this.Controls.Add(rbOff);
                this.Controls.Add(cbActive);
                this.Controls.Add(bnDetails);
                this.Controls.Add(lbName);
                  
                this.Size = new Size(bnDetails.Location.X + bnDetails.Width + 10, bnDetails.Height);

                rbOn.Visible = false;
                rbOff.Visible = false;

                
            }

            /// <summary>
            /// The check box is the visible toggle: its new state is sent to EnableAdapter, and
            /// Details and Test are enabled to match. If the call throws or returns a failure
            /// status, the check box is put back and the error is shown.
            /// </summary>
            void cb_CheckedChange(object sender, EventArgs e)
            {
                try
                {
                    HttpStatusCode result = SDataControlConfigHelper.EnableAdapter(entry, cbActive.Checked);
                    if ((int)result < 200 || (int)result >= 300)
                    {
                        RevertCheck();
                        MessageBox.Show("Remote access could not be changed (" + result + ").");
                    }

                    bnDetails.Enabled = cbActive.Checked;
                    bnTest.Enabled = cbActive.Checked;

                }
                catch (Exception ex)
                {
                    RevertCheck();
                    MessageBox.Show(ex.Message);
                }
            }

            private void RevertCheck()
            {
                cbActive.CheckedChanged -= new EventHandler(cb_CheckedChange);
                cbActive.Checked = !cbActive.Checked;
                cbActive.CheckedChanged += new EventHandler(cb_CheckedChange);
            }

            void rb_CheckedChange(object sender, EventArgs e)
            {
                try
                {
                    // Switching between the grouped radio buttons raises CheckedChanged on both,
                    // so only the one that became checked calls EnableAdapter, once per switch.
                    if (((RadioButton)sender).Checked)
                    {
                        HttpStatusCode result = SDataControlConfigHelper.EnableAdapter(entry, rbOn.Checked);
                    }
                    bnDetails.Enabled = rbOn.Checked;
                    bnTest.Enabled = rbOn.Checked;
                }
                catch (Exception )
                {
                }
            }

            void bnDetails_Click(object sender, EventArgs e)
            {
                DetailsForm df = new DetailsForm(oConfig, entry);
                df.ShowDialog();
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch and stacks the rows top to bottom; with a null or empty
        /// feed only the no-software label is shown.
        /// </summary>
        void DisplayAdapters()
        {
            btnRestart.Enabled = true;
            if (feed != null && feed.Entries.Count > 0)
            {
                lblNoAdaptors.Visible = false;
                ClearAdapterRows();
                iNextItemYPos = 0;
                foreach (EndPointEntry entry in feed.Entries)
                {
                    SAdaptorEntryPane entryPane = new SAdaptorEntryPane(oConfig, entry);
                    
                    entryPane.Location = new Point(0, iNextItemYPos);
                    pnAdaptors.Controls.Add(entryPane);
                    // Each row is as tall as its Details button, so rows of height h land at 0, h,
                    // 2h and so on, and AutoScroll on the panel handles overflow.
                    iNextItemYPos += entryPane.Height;
                }
            }
            else
            {
                ClearAdapterRows();
                lblNoAdaptors.Visible = true;
            }
        }

        private void ClearAdapterRows()
        {
            for (int i = pnAdaptors.Controls.Count - 1; i >= 0; i--)
            {
                Control c = pnAdaptors.Controls[i];
                if (c != lblNoAdaptors)
                {
                    pnAdaptors.Controls.RemoveAt(i);
                    c.Dispose();
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            
            int point1 = lbDesc2.Location.Y + lbDesc2.Height;
            // Each separator is drawn halfway down the gap between two controls. lbDesc2 ends at
            // 40 + 36 = 76 and pnAdaptors starts at 90, giving y = 76 + 14 / 2 = 83. The second
            // line uses lbSDescription2's bottom at 239 and tbStatus at 258, giving 239 + 19 / 2 =
            // 248 with integer division.
            int y = point1 + (pnAdaptors.Location.Y - point1) / 2;

           
            e.Graphics.DrawLine(Pens.Gray, new Point(10, y), new Point(Size.Width-10, y));

            point1 = lbSDescription2.Location.Y + lbSDescription2.Height;
            y = point1 + (tbStatus.Location.Y - point1) / 2;

            
            e.Graphics.DrawLine(Pens.Gray, new Point(10, y), new Point(Size.Width-10, y));
            

        }

        private void btnRestart_Click(object sender, EventArgs e)
        {
            NewAdvancedForm newAdvForm = new NewAdvancedForm(oConfig);
            newAdvForm.ShowDialog();

            // Re-read after the modal dialog closes so the status box reflects any change made
            // there.
            tbStatus.Text = oConfig.IsServiceRunning ? Resources.tbStatus_On : Resources.tbStatus_Off;
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if (disposing)
            {
                System.Drawing.ImageAnimator.StopAnimate(imageLoading, new EventHandler(Animate));
            }
            if( disposing && (components != null) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// pnAdaptorsLoading sits at the same spot as pnAdaptors (15, 90), and LoadAdapters and the
        /// completion handler toggle which of the two is visible. The spinner is centred at x =
        /// (535 - 32) / 2 = 251. The link area (26, 20) covers exactly the words "security
        /// information" in lbSDescription2.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainTab));
            this.lbSDataDescription = new System.Windows.Forms.Label();
            this.lbSDescription2 = new System.Windows.Forms.LinkLabel();
            this.btnRestart = new System.Windows.Forms.Button();
            this.tbStatus = new System.Windows.Forms.TextBox();
            this.lbStatus = new System.Windows.Forms.Label();
            this.lbStartStop = new System.Windows.Forms.LinkLabel();
            this.pnAdaptors = new System.Windows.Forms.Panel();
            this.pnAdaptorsLoading = new System.Windows.Forms.Panel();
            this.lbPnAdaptorsLoading = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lbDesc2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lbSDataDescription
            // 
            this.lbSDataDescription.AutoSize = false;
            this.lbSDataDescription.BackColor = System.Drawing.Color.Transparent;
            this.lbSDataDescription.Font = new System.Drawing.Font("Tahoma", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.lbSDataDescription.Location = new System.Drawing.Point(10, 9);
            this.lbSDataDescription.Name = "lbSDataDescription";
            this.lbSDataDescription.Size = new System.Drawing.Size(540, 30);
            this.lbSDataDescription.TabIndex = 2;
            this.lbSDataDescription.Text = resources.GetString("lbSDataDescription.Text");
            // 
            // lbSDescription2
            // 
            this.lbSDescription2.AutoSize = false;
            this.lbSDescription2.BackColor = System.Drawing.Color.Transparent;
            this.lbSDescription2.Font = new System.Drawing.Font("Tahoma", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.lbSDescription2.Location = new System.Drawing.Point(12, 215);
            this.lbSDescription2.Name = "lbSDescription2";
            this.lbSDescription2.Size = new System.Drawing.Size(540, 24);
            this.lbSDescription2.TabIndex = 3;
            this.lbSDescription2.Text = "Take a moment to read the security information before making changes.";
            this.lbSDescription2.LinkArea = new System.Windows.Forms.LinkArea(26, 20);
            this.lbSDescription2.Click += new System.EventHandler(this.lbSDescription2_Click);
            // 
            // btnRestart
            // 
            this.btnRestart.Font = new System.Drawing.Font("Tahoma", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.btnRestart.Location = new System.Drawing.Point(440, 258);
            this.btnRestart.Name = "btnRestart";
            this.btnRestart.Size = new System.Drawing.Size(75, 23);
            this.btnRestart.TabIndex = 9;
            this.btnRestart.AutoSize = true;
            this.btnRestart.Text = "&Advanced";
            this.btnRestart.UseMnemonic = true;
            this.btnRestart.UseVisualStyleBackColor = true;
            this.btnRestart.Click += new System.EventHandler(this.btnRestart_Click);
            // 
            // tbStatus
            // 
            this.tbStatus.Enabled = false;
            this.tbStatus.Font = new System.Drawing.Font("Tahoma", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.tbStatus.Location = new System.Drawing.Point(197, 258);
            this.tbStatus.Name = "tbStatus";
            this.tbStatus.Size = new System.Drawing.Size(177, 22);
            this.tbStatus.TabIndex = 11;
            // 
            // lbStatus
            // 
            this.lbStatus.BackColor = System.Drawing.Color.Transparent;
            this.lbStatus.Font = new System.Drawing.Font("Tahoma", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.lbStatus.Location = new System.Drawing.Point(63, 263);
            this.lbStatus.Name = "lbStatus";
            this.lbStatus.Size = new System.Drawing.Size(108, 13);
            this.lbStatus.TabIndex = 10;
            this.lbStatus.Text = "SData Service Status";
            // 
            // lbStartStop
            // 
            this.lbStartStop.AutoSize = true;
            this.lbStartStop.BackColor = System.Drawing.Color.Transparent;
            this.lbStartStop.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.lbStartStop.Location = new System.Drawing.Point(193, 251);
            this.lbStartStop.Name = "lbStartStop";
            this.lbStartStop.Size = new System.Drawing.Size(200, 24);
            this.lbStartStop.TabIndex = 8;
            this.lbStartStop.Visible = false;
            // 
            // pnAdaptors
            // 
            this.pnAdaptors.AutoScroll = true;
            this.pnAdaptors.Location = new System.Drawing.Point(15, 90);
            this.pnAdaptors.Name = "pnAdaptors";
            this.pnAdaptors.Size = new System.Drawing.Size(535, 120);
            this.pnAdaptors.TabIndex = 1;
            this.pnAdaptors.BackColor = System.Drawing.Color.Transparent;

            this.lblNoAdaptors = new System.Windows.Forms.Label();
            this.lblNoAdaptors.Location = new System.Drawing.Point(160, 50);
            this.lblNoAdaptors.BackColor = System.Drawing.Color.Transparent; ;
            this.lblNoAdaptors.AutoSize = true;
            this.lblNoAdaptors.Text = "No software supporting SData was found.";
            this.lblNoAdaptors.Visible = false;
            this.pnAdaptors.Controls.Add(this.lblNoAdaptors);
            // 
            // lbPnAdaptorsLoading
            // 
            this.lbPnAdaptorsLoading.AutoSize = true;
            this.lbPnAdaptorsLoading.BackColor = System.Drawing.Color.Transparent;
            this.lbPnAdaptorsLoading.Font = new System.Drawing.Font("Tahoma", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.lbPnAdaptorsLoading.Name = "lbPnAdaptorsLoading";
            this.lbPnAdaptorsLoading.Visible = true;
            this.lbPnAdaptorsLoading.Text = "Sage SData Adapters Loading...";
            this.lbPnAdaptorsLoading.Size = new System.Drawing.Size(0, 24);

            this.imageLoading = Sage.SData.Service.Config.UI.Properties.Resources.loading;
            System.Drawing.ImageAnimator.Animate(imageLoading, new EventHandler(Animate));

            this.pictureBox1.Image = this.imageLoading;
            this.pictureBox1.Size = new System.Drawing.Size(32, 32);
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Paint += new PaintEventHandler(pictureBox1_Paint);
                        
            // 
            // pnAdaptorsLoading
            // 
            this.pnAdaptorsLoading.AutoScroll = true;
            this.pnAdaptorsLoading.Location = new System.Drawing.Point(15, 90);
            this.pnAdaptorsLoading.Name = "pAdaptorsLoading";
            this.pnAdaptorsLoading.Size = new System.Drawing.Size(535, 96);
            this.pnAdaptorsLoading.TabIndex = 12;
            this.pnAdaptorsLoading.Controls.Add(this.lbPnAdaptorsLoading);
            this.pnAdaptorsLoading.Controls.Add(this.pictureBox1);
            this.pnAdaptorsLoading.TabStop = false;

            this.lbPnAdaptorsLoading.Location = new Point((pnAdaptorsLoading.Size.Width - lbPnAdaptorsLoading.Size.Width)/2, 20);
            this.pictureBox1.Location = new Point((pnAdaptorsLoading.Size.Width - this.pictureBox1.Size.Width) / 2, 45);

            // 
            // lbDesc2
            // 
            this.lbDesc2.AutoSize = false;
            this.lbDesc2.BackColor = System.Drawing.Color.Transparent;
            this.lbDesc2.Font = new System.Drawing.Font("Tahoma", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.lbDesc2.Location = new System.Drawing.Point(10, 40);
            this.lbDesc2.Name = "lbDesc2";
            this.lbDesc2.Size = new System.Drawing.Size(540, 36);
            this.lbDesc2.TabIndex = 13;
            this.lbDesc2.Text = "The Sage software applications that can use SData are listed below. To provide re" +
        "mote access to a Sage software application, select the adjacent check box.";
            // 
            // MainTab
            // 
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.Controls.Add(this.lbDesc2);
            this.Controls.Add(this.pnAdaptors);
            this.Controls.Add(this.pnAdaptorsLoading);
            this.Controls.Add(this.btnRestart);
            this.Controls.Add(this.tbStatus);
            this.Controls.Add(this.lbStatus);
            this.Controls.Add(this.lbStartStop);
            this.Controls.Add(this.lbSDescription2);
            this.Controls.Add(this.lbSDataDescription);
            this.Size = new System.Drawing.Size(562, 292);
            this.Text = "SData Settings";
            this.ResumeLayout(false);
            this.PerformLayout();


        }

        
        /// <summary>
        /// Runs on the UI thread through BeginInvoke and repaints the spinner only while the loading
        /// panel is shown, so frame changes after loading are ignored.
        /// </summary>
        public void Inv(object sender, EventArgs args)
        {
            if (pnAdaptorsLoading.Visible)
            {
                pictureBox1.Invalidate();
            }
        }

        private void Animate(object sender, EventArgs args)
        {
            // ImageAnimator raises its frame-changed callback on its own thread, so the repaint is
            // posted to the UI thread with BeginInvoke, so this thread never waits on the UI thread
            // while StopAnimate there waits on it; when the loading panel is hidden, nothing is
            // done.
            if (InvokeRequired && pnAdaptorsLoading.Visible)
            {
                EventHandler method = new EventHandler(Inv);
                object[] parameters = { sender, args };
                BeginInvoke(method, parameters);
                return;
            }
        }

        private void pictureBox1_Paint(object sender, PaintEventArgs e)
        {            
            // UpdateFrames moves the animated image to its current frame before a 32 by 32 copy is
            // made; MakeTransparent with no argument treats the copy's bottom-left pixel colour as
            // transparent.
            ImageAnimator.UpdateFrames();
            using (Bitmap loading = new Bitmap(imageLoading, 32, 32))
            {
                loading.MakeTransparent();
                if (e != null)
                {
                    e.Graphics.Clear(BackColor);
                    e.Graphics.DrawImage(loading, new Point(0, 0));
                }
            }
        }
        /// <summary>
        /// Click is wired to the whole label, so clicking anywhere on it, not only on the link
        /// words, opens the security topic in the help file.
        /// </summary>
        private void lbSDescription2_Click(object sender, EventArgs e)
        {
            Help.ShowHelp(this, "SData_Help.chm", HelpNavigator.Topic, "SData_security.htm");
        }
        #endregion
    }
}
