/*
 * The tool's window: a tab control holding the MainTab page for the given configuration. The
 * application list is loaded once the window is shown, so the window appears before the request
 * to the service returns.
 */
#region using

using System;
using System.Drawing;
using System.Windows.Forms;
using Sage.SData.Service.Config.UI.Properties;

#endregion

namespace Sage.SData.Service.Config.UI
{
    public class MainForm : Form
    {
        private TabControl tabControl;
        private MainTab mainTab;

        public MainForm(SDataServiceConfig config)
        {
            InitializeComponent(config);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            mainTab.LoadAdapters();
        }

        private void InitializeComponent(SDataServiceConfig config)
        {
            this.tabControl = new System.Windows.Forms.TabControl();
            this.mainTab = new MainTab(config);
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.mainTab);
            this.tabControl.Location = new System.Drawing.Point(8, 8);
            this.tabControl.Name = "tabControl";
            this.tabControl.Size = new System.Drawing.Size(570, 318);
            this.tabControl.TabIndex = 0;
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(586, 334);
            this.Controls.Add(this.tabControl);
            this.Font = new System.Drawing.Font("Tahoma", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = Resources.WindowCaption;
            this.ResumeLayout(false);
        }
    }
}
