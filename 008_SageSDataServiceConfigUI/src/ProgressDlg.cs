/*
 * The modal dialog shown while the service restarts; SDataControlConfigHelper.RestartService
 * closes it when its worker has finished, so it has no buttons and no close box.
 */
#region using

using System;
using System.Drawing;
using System.Windows.Forms;
using Sage.SData.Service.Config.UI.Properties;

#endregion

namespace Sage.SData.Service.Config.UI
{
    public class ProgressDlg : Form
    {
        private PictureBox pbProgress;
        private Label lbProgress;

        public ProgressDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The label autosizes to its fixed text, and PerformLayout after ResumeLayout(false)
        /// applies that layout at once; the picture box shows the progressindicator resource at 32
        /// by 32.
        /// </summary>
        private void InitializeComponent()
        {
            this.pbProgress = new System.Windows.Forms.PictureBox();
            this.lbProgress = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // pbProgress
            // 
            this.pbProgress.Image = Resources.progressindicator;
            this.pbProgress.Location = new System.Drawing.Point(12, 12);
            this.pbProgress.Name = "pbProgress";
            this.pbProgress.Size = new System.Drawing.Size(32, 32);
            this.pbProgress.TabStop = false;
            // 
            // lbProgress
            // 
            this.lbProgress.AutoSize = true;
            this.lbProgress.Location = new System.Drawing.Point(56, 21);
            this.lbProgress.Name = "lbProgress";
            this.lbProgress.Text = "Restarting the SData service, please wait...";
            // 
            // ProgressDlg
            // 
            this.ClientSize = new System.Drawing.Size(300, 56);
            this.ControlBox = false;
            this.Controls.Add(this.pbProgress);
            this.Controls.Add(this.lbProgress);
            this.Font = new System.Drawing.Font("Tahoma", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "ProgressDlg";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = Resources.SDataConfigurationTitle;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
