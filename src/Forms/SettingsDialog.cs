/*
 * Modal settings dialog for the server URL and the autostart flag. Save checks the URL as the
 * welcome dialog does (empty, or an absolute http or https address), stores both values through
 * the printer manager, switches the Startup shortcut and restarts the connections when the URL
 * changed. Cancel closes without changing anything.
 */
using SoldeVo.WindowsPrinterService.Services;
using SoldeVo.WindowsPrinterService.Utils;

namespace SoldeVo.WindowsPrinterService.Forms;

public class SettingsDialog : Form
{
    private readonly IPrinterManager _printerManager;
    private readonly IMultiPrinterSignalRService _signalRService;

    public SettingsDialog(IPrinterManager printerManager, IMultiPrinterSignalRService signalRService)
    {
        _printerManager = printerManager;
        _signalRService = signalRService;

        InitializeComponent();

        txtServerUrl.Text = _printerManager.Settings.HubHostAndPort ?? "";
        chkAutoStart.Checked = _printerManager.Settings.AutoStartEnabled;
    }

    private void btnSave_Click(object? sender, EventArgs e)
    {
        var serverUrl = txtServerUrl.Text.Trim();

        if (!string.IsNullOrEmpty(serverUrl))
        {
            if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var parsed)
                || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
            {
                lblStatus.Text = "L'URL del server non e valido.";
                txtServerUrl.Focus();
                return;
            }
        }

        var urlChanged = serverUrl != (_printerManager.Settings.HubHostAndPort ?? "");
        if (urlChanged)
        {
            _printerManager.UpdateHubUrl(serverUrl);
        }

        if (chkAutoStart.Checked != _printerManager.Settings.AutoStartEnabled)
        {
            _printerManager.UpdateAutoStart(chkAutoStart.Checked);
            StartupManager.SetAutoStart(chkAutoStart.Checked);
        }

        // The restart runs in the background: a connection that cannot be made retries for as
        // long as the service runs, so the dialog does not wait for it.
        if (urlChanged)
        {
            _ = Task.Run(() => _signalRService.RestartAsync());
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
        lblTitle = new Label();
        lblServerUrlLabel = new Label();
        txtServerUrl = new TextBox();
        chkAutoStart = new CheckBox();
        lblStatus = new Label();
        btnSave = new Button();
        btnCancel = new Button();

        lblTitle.Location = new Point(20, 20);
        lblTitle.Size = new Size(420, 30);
        lblTitle.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        lblTitle.Text = "Impostazioni";

        lblServerUrlLabel.Location = new Point(20, 60);
        lblServerUrlLabel.Size = new Size(100, 20);
        lblServerUrlLabel.Text = "URL Server:";

        txtServerUrl.Location = new Point(20, 82);
        txtServerUrl.Size = new Size(420, 25);

        chkAutoStart.Location = new Point(20, 120);
        chkAutoStart.Size = new Size(300, 25);
        chkAutoStart.Text = "Avvia automaticamente con Windows";

        lblStatus.Location = new Point(20, 155);
        lblStatus.Size = new Size(420, 25);
        lblStatus.ForeColor = Color.Red;

        btnSave.Location = new Point(350, 190);
        btnSave.Size = new Size(90, 32);
        btnSave.Text = "Salva";
        btnSave.Click += btnSave_Click;

        btnCancel.Location = new Point(250, 190);
        btnCancel.Size = new Size(90, 32);
        btnCancel.Text = "Annulla";
        btnCancel.DialogResult = DialogResult.Cancel;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(460, 240);
        Controls.Add(lblTitle);
        Controls.Add(lblServerUrlLabel);
        Controls.Add(txtServerUrl);
        Controls.Add(chkAutoStart);
        Controls.Add(lblStatus);
        Controls.Add(btnSave);
        Controls.Add(btnCancel);
        AcceptButton = btnSave;
        CancelButton = btnCancel;
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "SoldeVo Printer Service - Impostazioni";
    }

    #endregion

    private Label lblTitle = null!;
    private Label lblServerUrlLabel = null!;
    private TextBox txtServerUrl = null!;
    private CheckBox chkAutoStart = null!;
    private Label lblStatus = null!;
    private Button btnSave = null!;
    private Button btnCancel = null!;
}
