/*
 * Shows log entries in a list box and opens the license request and activation dialogs, which
 * share one HASPHelper. That helper's callback writes each message to the logger and appends it to
 * the list. Other buttons copy or email the log text, add an msinfo32 report to the log, and open
 * the link labels' text through the shell.
 */
namespace MOBILEEngineerStart
{
  using System;
  using System.Diagnostics;
  using System.Linq;
  using System.Reflection;
  using System.Runtime.InteropServices;
  using System.Windows.Forms;

  using MOBILEEngineer;
  using RalveLin;
  using MOBILEEngineerStart.Logging;
  using MOBILEEngineerStart.Properties;

  public partial class MainForm : Form
  {
    /// <summary>
    /// Created once in the constructor and handed to both license dialogs, so their messages land
    /// in the same list.
    /// </summary>
    private readonly HASPHelper _haspHelper;

    public MainForm()
    {
      this.InitializeComponent();
      // Entries logged before the form existed are copied in first, so the list starts with the
      // earlier history.
      this.LbDetails.Items.AddRange(Logger.Entries.Cast<object>().ToArray());
      this._haspHelper = new HASPHelper(
        text =>
        {
          Logger.Info(text);
          this.LbDetails.Items.Add(text);
          // Selecting the last item scrolls the list to the newest message.
          this.LbDetails.SelectedIndex = this.LbDetails.Items.Count - 1;
        });
    }

    private void OnFormLoad(object sender, EventArgs eventArgs)
    {
      this.LblVersion.Text = Assembly.GetExecutingAssembly()
        .GetName()
        .Version.ToString();
    }

    private void BtnGetC2VClick(object sender, EventArgs e)
    {
      try
      {
        var form = new userControlRequestLicense(this._haspHelper);
        form.ShowDialog();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    private void BtnUpdateV2CClick(object sender, EventArgs e)
    {
      try
      {
        var form = new userControlActivateLicense(this._haspHelper);
        form.ShowDialog();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    private void BtnCloseClick(object sender, EventArgs e)
    {
      this.Close();
    }

    private void LblWebpageLinkClicked(
      object sender,
      LinkLabelLinkClickedEventArgs e)
    {
      Process.Start(((LinkLabel) sender).Text);
    }

    private void LblEmailLinkClicked(
      object sender,
      LinkLabelLinkClickedEventArgs e)
    {
      Process.Start("mailto:" + ((LinkLabel) sender).Text);
    }

    private void BtnCopyErrorsClick(object sender, EventArgs e)
    {
      try
      {
        // An empty log throws ArgumentNullException here, which is caught and ignored below.
        Clipboard.SetText(Logger.Text, TextDataFormat.UnicodeText);
      }
      catch (ArgumentNullException)
      {
        // This exception is thrown when trying to copy null or an empty string
        // to the Clipboard. So this error can be ignored.
      }
      catch (ExternalException)
      {
        MsgBox.Error("The Clipboard could not be set. This typically occurs when the Clipboard is being used by another process.");
      }
    }

    private void BtnCallMsInfo32_Click(object sender, EventArgs e)
    {
      if (!MsInfo32.Call(out var report))
      {
        return;
      }

      Logger.Info(
        Resources.MsgSystemInformationByMSInfo32X,
        Environment.NewLine + report);

      // The full report goes only to the logger; the list gets a short notice.
      this.LbDetails.Items.Add(Resources.MsgSystemInformationWasAddedToLog);
      this.LbDetails.SelectedIndex = this.LbDetails.Items.Count - 1;
    }

    private void BtnSendLogByEmail_Click(object sender, EventArgs e)
    {
      var subject = Uri.EscapeDataString("Error log");
      // Escaping keeps spaces, ampersands and line breaks in the log from breaking the mailto
      // query, and a null log becomes an empty body.
      var body = Uri.EscapeDataString(Logger.Text ?? string.Empty);
      Process.Start("mailto:" + this.LblEmail.Text + "?subject=" + subject + "&body=" + body);
    }
  }
}
