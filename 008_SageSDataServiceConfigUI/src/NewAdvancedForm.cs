/*
 * The advanced settings: HTTP and HTTPS ports and whether each is used, the certificate HTTPS
 * serves (from the LocalMachine\My store, looked up by thumbprint) and basic authentication. Apply
 * & Restart checks the ports the way the service does when it starts, saves the settings to the
 * service's configuration file and restarts the service behind the progress dialog.
 */
#region using

using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Sage.SData.Service.Config.UI.Properties;

#endregion

namespace Sage.SData.Service.Config.UI
{
    /// <summary>
    /// Read by the constructor and written back by btnApply_Click before Save; every setting passes
    /// through it as a string.
    /// </summary>
    public class NewAdvancedForm : Form
    {
        ServiceConfiguration oConfig;

        private Label lbInfo;
        private CheckBox cbHttp;
        private Label lbHttpPort;
        private NumericUpDown nudHttpPort;
        private CheckBox cbHttps;
        private Label lbHttpsPort;
        private NumericUpDown nudHttpsPort;
        private Label lbCertificates;
        private ComboBox cbCertificates;
        private CheckBox cbBasicAuth;
        private Label lbFirewall;
        private Button btnApply;
        private Button btnCancel;

        public NewAdvancedForm(ServiceConfiguration config)
        {
            oConfig = config;
            // Must run first: it creates the controls and wires port_Changed to them, which the
            // assignments below can already fire.
            InitializeComponent();

            // The stored port must lie within the port boxes' range of 1 to 65535, or setting
            // Value throws.
            nudHttpPort.Value = Convert.ToDecimal(oConfig.GetValue(Setting.Port));
            // Convert.ToBoolean reads "True" or "False" in any case, which is the form
            // btnApply_Click writes with bool.ToString.
            cbHttp.Checked = Convert.ToBoolean(oConfig.GetValue(Setting.EnableStandardPort));
            nudHttpsPort.Value = Convert.ToDecimal(oConfig.GetValue(Setting.SSLPort));
            cbHttps.Checked = Convert.ToBoolean(oConfig.GetValue(Setting.EnableSSLPort));
            cbBasicAuth.Checked = Convert.ToBoolean(oConfig.GetValue(Setting.EnableBasicAuthentication));

            // The placeholder at index 0 stays selected unless a certificate's thumbprint matches
            // the stored lookup value, ignoring case; if several match, the last one wins.
            cbCertificates.Items.Add(Resources.NoCertificate);
            cbCertificates.SelectedIndex = 0;
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            foreach (X509Certificate2 certificate in store.Certificates)
            {
                int index = cbCertificates.Items.Add(certificate);
                if (String.Equals(certificate.Thumbprint, oConfig.GetValue(Setting.CertificateLookupValue), StringComparison.InvariantCultureIgnoreCase))
                    cbCertificates.SelectedIndex = index;
            }
            store.Close();

            lbFirewall.Visible = SDataControlConfigHelper.IsWFEnabled();
            // Called directly because an assignment that leaves a value unchanged raises no event,
            // so the captions and the certificate list's enabled state would otherwise miss the
            // loaded values.
            port_Changed(this, EventArgs.Empty);
        }

        /// <summary>
        /// The same rules the service applies when it starts: at least one port, two different
        /// ports when both are used, and a certificate for HTTPS. Returns the message, or null.
        /// </summary>
        internal static string CheckPorts(bool useHttp, int port, bool useHttps, int sslPort, bool hasCertificate)
        {
            // The order decides the message: with both ports used on 8080 and no certificate, the
            // different-ports message comes back and the certificate check is never reached.
            if (!useHttp && !useHttps)
                return Resources.ErrorMustEnableOnePort;
            if (useHttp && useHttps && port == sslPort)
                return Resources.ErrorMustChooseDifferentPorts;
            if (useHttps && !hasCertificate)
                return Resources.ErrorNoCertificateSelected;
            return null;
        }

        private void port_Changed(object sender, EventArgs e)
        {
            cbHttp.Text = String.Format(Resources.httpLabel, nudHttpPort.Value);
            cbHttps.Text = String.Format(Resources.httpsLabel, nudHttpsPort.Value);
            // Disabling the list keeps its selection, so Apply still saves a selected certificate
            // while HTTPS is off.
            cbCertificates.Enabled = cbHttps.Checked;
        }

        private void btnApply_Click(object sender, EventArgs e)
        {
            // The placeholder item is a string, so as yields null and the check counts that as no
            // certificate.
            X509Certificate2 certificate = cbCertificates.SelectedItem as X509Certificate2;
            string error = CheckPorts(cbHttp.Checked, (int)nudHttpPort.Value, cbHttps.Checked, (int)nudHttpsPort.Value, certificate != null);
            if (error != null)
            {
                MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                oConfig.SetValue(Setting.Port, ((int)nudHttpPort.Value).ToString());
                oConfig.SetValue(Setting.EnableStandardPort, cbHttp.Checked.ToString());
                oConfig.SetValue(Setting.SSLPort, ((int)nudHttpsPort.Value).ToString());
                oConfig.SetValue(Setting.EnableSSLPort, cbHttps.Checked.ToString());
                oConfig.SetValue(Setting.EnableBasicAuthentication, cbBasicAuth.Checked.ToString());
                // With the placeholder selected, the stored certificate lookup value and type stay
                // as they were.
                if (certificate != null)
                {
                    oConfig.SetValue(Setting.CertificateLookupValue, certificate.Thumbprint);
                    oConfig.SetValue(Setting.CertificateLookupType, "Thumbprint");
                }
                // An exception here or in any SetValue skips the restart and keeps the form open;
                // values already set remain in oConfig.
                oConfig.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, String.Format(Resources.ErrorCouldntSave, ex.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Reached only after a successful save; setting DialogResult then closes the form when
            // it was shown with ShowDialog.
            SDataControlConfigHelper.RestartService();
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Apply is the accept button, so Enter runs the same checks; Cancel's DialogResult closes
        /// the form without saving.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbInfo = new System.Windows.Forms.Label();
            this.cbHttp = new System.Windows.Forms.CheckBox();
            this.lbHttpPort = new System.Windows.Forms.Label();
            this.nudHttpPort = new System.Windows.Forms.NumericUpDown();
            this.cbHttps = new System.Windows.Forms.CheckBox();
            this.lbHttpsPort = new System.Windows.Forms.Label();
            this.nudHttpsPort = new System.Windows.Forms.NumericUpDown();
            this.lbCertificates = new System.Windows.Forms.Label();
            this.cbCertificates = new System.Windows.Forms.ComboBox();
            this.cbBasicAuth = new System.Windows.Forms.CheckBox();
            this.lbFirewall = new System.Windows.Forms.Label();
            this.btnApply = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbInfo
            // 
            this.lbInfo.Location = new System.Drawing.Point(12, 12);
            this.lbInfo.Name = "lbInfo";
            this.lbInfo.Size = new System.Drawing.Size(420, 20);
            this.lbInfo.Text = Resources.InfoText;
            // 
            // cbHttp
            // 
            this.cbHttp.Location = new System.Drawing.Point(12, 40);
            this.cbHttp.Name = "cbHttp";
            this.cbHttp.Size = new System.Drawing.Size(240, 22);
            this.cbHttp.TabIndex = 0;
            this.cbHttp.CheckedChanged += new System.EventHandler(this.port_Changed);
            // 
            // lbHttpPort
            // 
            this.lbHttpPort.Location = new System.Drawing.Point(260, 44);
            this.lbHttpPort.Name = "lbHttpPort";
            this.lbHttpPort.Size = new System.Drawing.Size(80, 18);
            this.lbHttpPort.Text = Resources.PortNumber;
            // 
            // nudHttpPort
            // 
            this.nudHttpPort.Location = new System.Drawing.Point(345, 40);
            this.nudHttpPort.Maximum = 65535;
            this.nudHttpPort.Minimum = 1;
            this.nudHttpPort.Name = "nudHttpPort";
            this.nudHttpPort.Size = new System.Drawing.Size(80, 21);
            this.nudHttpPort.TabIndex = 1;
            this.nudHttpPort.ValueChanged += new System.EventHandler(this.port_Changed);
            // 
            // cbHttps
            // 
            this.cbHttps.Location = new System.Drawing.Point(12, 70);
            this.cbHttps.Name = "cbHttps";
            this.cbHttps.Size = new System.Drawing.Size(240, 22);
            this.cbHttps.TabIndex = 2;
            this.cbHttps.CheckedChanged += new System.EventHandler(this.port_Changed);
            // 
            // lbHttpsPort
            // 
            this.lbHttpsPort.Location = new System.Drawing.Point(260, 74);
            this.lbHttpsPort.Name = "lbHttpsPort";
            this.lbHttpsPort.Size = new System.Drawing.Size(80, 18);
            this.lbHttpsPort.Text = Resources.PortNumber;
            // 
            // nudHttpsPort
            // 
            this.nudHttpsPort.Location = new System.Drawing.Point(345, 70);
            this.nudHttpsPort.Maximum = 65535;
            this.nudHttpsPort.Minimum = 1;
            this.nudHttpsPort.Name = "nudHttpsPort";
            this.nudHttpsPort.Size = new System.Drawing.Size(80, 21);
            this.nudHttpsPort.TabIndex = 3;
            this.nudHttpsPort.ValueChanged += new System.EventHandler(this.port_Changed);
            // 
            // lbCertificates
            // 
            this.lbCertificates.Location = new System.Drawing.Point(30, 104);
            this.lbCertificates.Name = "lbCertificates";
            this.lbCertificates.Size = new System.Drawing.Size(80, 18);
            this.lbCertificates.Text = Resources.Certificates;
            // 
            // cbCertificates
            // 
            this.cbCertificates.DisplayMember = "Subject";
            this.cbCertificates.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbCertificates.Location = new System.Drawing.Point(125, 100);
            this.cbCertificates.Name = "cbCertificates";
            this.cbCertificates.Size = new System.Drawing.Size(300, 21);
            this.cbCertificates.TabIndex = 4;
            // 
            // cbBasicAuth
            // 
            this.cbBasicAuth.Location = new System.Drawing.Point(12, 132);
            this.cbBasicAuth.Name = "cbBasicAuth";
            this.cbBasicAuth.Size = new System.Drawing.Size(413, 22);
            this.cbBasicAuth.TabIndex = 5;
            this.cbBasicAuth.Text = "Allow basic authentication";
            // 
            // lbFirewall
            // 
            this.lbFirewall.Location = new System.Drawing.Point(12, 162);
            this.lbFirewall.Name = "lbFirewall";
            this.lbFirewall.Size = new System.Drawing.Size(413, 30);
            this.lbFirewall.Text = Resources.FirewallInfo;
            // 
            // btnApply
            // 
            this.btnApply.AutoSize = true;
            this.btnApply.Location = new System.Drawing.Point(240, 200);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new System.Drawing.Size(100, 23);
            this.btnApply.TabIndex = 6;
            this.btnApply.Text = Resources.btnApply;
            this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(350, 200);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "Cancel";
            // 
            // NewAdvancedForm
            // 
            this.AcceptButton = this.btnApply;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(437, 235);
            this.Controls.Add(this.lbInfo);
            this.Controls.Add(this.cbHttp);
            this.Controls.Add(this.lbHttpPort);
            this.Controls.Add(this.nudHttpPort);
            this.Controls.Add(this.cbHttps);
            this.Controls.Add(this.lbHttpsPort);
            this.Controls.Add(this.nudHttpsPort);
            this.Controls.Add(this.lbCertificates);
            this.Controls.Add(this.cbCertificates);
            this.Controls.Add(this.cbBasicAuth);
            this.Controls.Add(this.lbFirewall);
            this.Controls.Add(this.btnApply);
            this.Controls.Add(this.btnCancel);
            this.Font = new System.Drawing.Font("Tahoma", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NewAdvancedForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = Resources.SDataConfigurationTitle;
            this.ResumeLayout(false);
        }
    }
}
