/*
 * Asks the user for a username and password for a server, realm and domain.
 */
namespace Sage.Integration.Client.UI
{
  using System.Windows.Forms;

  /// <summary>
  /// Callers show it modally and read Username and Password only when the result is
  /// DialogResult.OK.
  /// </summary>
  public class GetUserCredentials : Form
  {
    private TextBox _oUsername = new TextBox() { Left = 100, Top = 64, Width = 180 };
    /// <summary>
    /// Masked with the system password character.
    /// </summary>
    private TextBox _oPassword = new TextBox() { Left = 100, Top = 92, Width = 180, UseSystemPasswordChar = true };

    public GetUserCredentials(string server, string realm, string domain)
    {
      Text = server;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      ClientSize = new System.Drawing.Size(300, 160);
      // Each button carries its DialogResult, so a click closes the modal dialog with that result
      // and no click handler is needed.
      Button oOk = new Button() { Text = "OK", Left = 124, Top = 124, DialogResult = DialogResult.OK };
      Button oCancel = new Button() { Text = "Cancel", Left = 205, Top = 124, DialogResult = DialogResult.Cancel };
      Controls.AddRange(new Control[] {
        new Label() { Text = realm + " (" + domain + ")", Left = 10, Top = 16, Width = 280 },
        new Label() { Text = "Username:", Left = 10, Top = 67, Width = 85 }, _oUsername,
        new Label() { Text = "Password:", Left = 10, Top = 95, Width = 85 }, _oPassword, oOk, oCancel });
      // Enter acts as OK and Escape as Cancel.
      AcceptButton = oOk;
      CancelButton = oCancel;
    }

    public string Username
    {
      get { return _oUsername.Text; }
      set { _oUsername.Text = value; }
    }

    /// <summary>
    /// Read-only, unlike Username, which a caller can fill in beforehand.
    /// </summary>
    public string Password
    {
      get { return _oPassword.Text; }
    }
  }
}
