/*
 * Shows one application's details: its description and, in a grid, its own URL and company
 * followed by the contract endpoints the service registers for it, read when the form opens. The grid
 * can be copied to the clipboard whole (button) or by selection (context menu).
 */
#region using

using System;
using System.Drawing;
using System.Windows.Forms;
using Sage.Common.Syndication;
using Sage.SData.Service.Config.UI.Properties;

#endregion

namespace Sage.SData.Service.Config.UI
{
    public class DetailsForm : Form
    {
        ServiceConfiguration oConfig;
        EndPointEntry entry;

        private Label lbAppDescription;
        private Label lbDescription;
        private Label lbDetails2;
        private DataGridView gridEndPoints;
        private ContextMenuStrip gridMenu;
        private Button bnClipboard;
        private Button bnClose;

        public DetailsForm(ServiceConfiguration config, EndPointEntry entry)
        {
            oConfig = config;
            this.entry = entry;
            InitializeComponent();
            lbDescription.Text = entry.Description;

            // The application's own row comes first, so the grid is never empty even with no
            // contracts.
            gridEndPoints.Rows.Add(entry.Url, entry.DataSetName);
            // Contracts are looked up by the application's name, and each adds its URL and data
            // set name.
            foreach (EndPointEntry contract in SDataControlConfigHelper.GetFeed(EndPointType.contract, EndPointType.application, entry.ApplicationName).Entries)
                gridEndPoints.Rows.Add(contract.Url, contract.DataSetName);
        }

        private void bnClipboard_Click(object sender, EventArgs e)
        {
            // Selecting every cell first sends the whole grid through the same copy path as the
            // context menu.
            gridEndPoints.SelectAll();
            gridCopy_Click(sender, e);
        }

        private void gridCopy_Click(object sender, EventArgs e)
        {
            // With no cell selected nothing is copied. The true argument keeps the data on the
            // clipboard after the application exits.
            if (gridEndPoints.GetCellCount(DataGridViewElementStates.Selected) > 0)
                Clipboard.SetDataObject(gridEndPoints.GetClipboardContent(), true);
        }

        /// <summary>
        /// Lays out the form in code. EnableWithoutHeaderText copies cells without column captions,
        /// and Close is the CancelButton, so Esc closes too.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbAppDescription = new System.Windows.Forms.Label();
            this.lbDescription = new System.Windows.Forms.Label();
            this.lbDetails2 = new System.Windows.Forms.Label();
            this.gridEndPoints = new System.Windows.Forms.DataGridView();
            this.gridMenu = new System.Windows.Forms.ContextMenuStrip();
            this.bnClipboard = new System.Windows.Forms.Button();
            this.bnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbAppDescription
            // 
            this.lbAppDescription.AutoSize = true;
            this.lbAppDescription.Font = new System.Drawing.Font("Tahoma", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.lbAppDescription.Location = new System.Drawing.Point(12, 12);
            this.lbAppDescription.Name = "lbAppDescription";
            this.lbAppDescription.Text = Resources.lbAppDescription;
            // 
            // lbDescription
            // 
            this.lbDescription.AutoEllipsis = true;
            this.lbDescription.Location = new System.Drawing.Point(12, 30);
            this.lbDescription.Name = "lbDescription";
            this.lbDescription.Size = new System.Drawing.Size(516, 18);
            // 
            // lbDetails2
            // 
            this.lbDetails2.AutoSize = true;
            this.lbDetails2.Location = new System.Drawing.Point(12, 56);
            this.lbDetails2.Name = "lbDetails2";
            this.lbDetails2.Text = Resources.lbSdataControlConfigDetails2;
            // 
            // gridMenu
            // 
            this.gridMenu.Items.Add(Resources.gridCopy, null, new System.EventHandler(this.gridCopy_Click));
            // 
            // gridEndPoints
            // 
            this.gridEndPoints.AllowUserToAddRows = false;
            this.gridEndPoints.AllowUserToDeleteRows = false;
            this.gridEndPoints.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.gridEndPoints.BackgroundColor = System.Drawing.Color.White;
            this.gridEndPoints.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.EnableWithoutHeaderText;
            this.gridEndPoints.Columns.Add("Url", Resources.gridColumnCaption);
            this.gridEndPoints.Columns.Add("Company", Resources.gridColumnCompany);
            this.gridEndPoints.Columns[0].FillWeight = 300;
            this.gridEndPoints.ContextMenuStrip = this.gridMenu;
            this.gridEndPoints.Location = new System.Drawing.Point(12, 76);
            this.gridEndPoints.Name = "gridEndPoints";
            this.gridEndPoints.ReadOnly = true;
            this.gridEndPoints.RowHeadersVisible = false;
            this.gridEndPoints.Size = new System.Drawing.Size(516, 150);
            this.gridEndPoints.TabIndex = 0;
            // 
            // bnClipboard
            // 
            this.bnClipboard.AutoSize = true;
            this.bnClipboard.Location = new System.Drawing.Point(12, 236);
            this.bnClipboard.Name = "bnClipboard";
            this.bnClipboard.TabIndex = 1;
            this.bnClipboard.Text = Resources.bnClipboard;
            this.bnClipboard.Click += new System.EventHandler(this.bnClipboard_Click);
            // 
            // bnClose
            // 
            this.bnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bnClose.Location = new System.Drawing.Point(453, 236);
            this.bnClose.Name = "bnClose";
            this.bnClose.Size = new System.Drawing.Size(75, 23);
            this.bnClose.TabIndex = 2;
            this.bnClose.Text = "&Close";
            // 
            // DetailsForm
            // 
            this.CancelButton = this.bnClose;
            this.ClientSize = new System.Drawing.Size(540, 270);
            this.Controls.Add(this.lbAppDescription);
            this.Controls.Add(this.lbDescription);
            this.Controls.Add(this.lbDetails2);
            this.Controls.Add(this.gridEndPoints);
            this.Controls.Add(this.bnClipboard);
            this.Controls.Add(this.bnClose);
            this.Font = new System.Drawing.Font("Tahoma", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DetailsForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = Resources.SDataDetails;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
