/*
 * Drives a two-step dialog that creates or edits a local printer configuration. In add mode it
 * starts on the pairing panel. There the user enters a short code or pastes JSON, the pairing
 * service confirms it against the server, and the returned instance GUID unlocks the configuration
 * panel. In edit mode it opens straight on the configuration panel, filled from the existing
 * configuration. The ESC/POS choice can send a raw test ticket through the raw printer. Save
 * validates the inputs, builds a new PrinterConfiguration into ResultPrinter and closes with OK,
 * which the caller reads.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SoldeVo.WindowsPrinterService.Models;
using SoldeVo.WindowsPrinterService.Printing;
using SoldeVo.WindowsPrinterService.Services;

namespace SoldeVo.WindowsPrinterService.Forms;

public class AddEditPrinterDialog : Form
{
    private readonly IPrinterManager _printerManager;
    private readonly IPairingService _pairingService;
    private readonly IRawPrinter _rawPrinter;
    /// <summary>
    /// Null in add mode. When set, its Id is carried into the saved result so an edit replaces the
    /// same entry instead of creating a new one.
    /// </summary>
    private readonly PrinterConfiguration? _existingPrinter;
    private bool _isEditMode;

    /// <summary>
    /// Passing a null existing printer selects add mode; any non-null value selects edit mode for
    /// the dialog's whole lifetime.
    /// </summary>
    public AddEditPrinterDialog(
        IPrinterManager printerManager,
        IPairingService pairingService,
        IRawPrinter rawPrinter,
        PrinterConfiguration? existingPrinter)
    {
        _printerManager = printerManager;
        _pairingService = pairingService;
        _rawPrinter = rawPrinter;
        _existingPrinter = existingPrinter;
        _isEditMode = existingPrinter != null;

        InitializeComponent();
    }

    /// <summary>
    /// Hidden from the designer so it is never serialized. It stays null unless Save passes
    /// validation, so a cancelled dialog leaves it null.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public PrinterConfiguration? ResultPrinter { get; private set; }

    private void AddEditPrinterDialog_Load(object? sender, EventArgs e)
    {
        // The three lists must be filled before the stored values are matched against them with
        // IndexOf below.
        LoadWindowsPrinters();
        LoadPrinterTypes();
        LoadPaperSizes();

        if (_isEditMode && _existingPrinter != null)
        {
            this.Text = $"Modifica Stampante: {_existingPrinter.Name}";
            lblConfigTitle.Text = "Configurazione Stampante";
            panelPairing.Visible = false;
            panelConfig.Visible = true;
            btnRePair.Visible = true;

            txtName.Text = _existingPrinter.Name;
            txtInstanceGuid.Text = _existingPrinter.InstanceGuid;
            chkEnabled.Checked = _existingPrinter.IsEnabled;

            if (!string.IsNullOrEmpty(_existingPrinter.WindowsPrinterName))
            {
                // If the stored printer is no longer installed, IndexOf returns -1 and the first
                // installed printer chosen by LoadWindowsPrinters stays selected.
                int idx = cboWindowsPrinter.Items.IndexOf(_existingPrinter.WindowsPrinterName);
                if (idx >= 0) cboWindowsPrinter.SelectedIndex = idx;
            }

            // This runs with the change handler attached, so choosing Standard (index 1) enables
            // the paper-size list. That is why the paper size is restored only after this line;
            // for ESC/POS the handler would reset it to index 0.
            cboPrinterType.SelectedIndex = _existingPrinter.PrinterType == LocalPrinterType.EscPos ? 0 : 1;

            if (!string.IsNullOrEmpty(_existingPrinter.PaperSize))
            {
                int idx = cboPaperSize.Items.IndexOf(_existingPrinter.PaperSize);
                if (idx >= 0) cboPaperSize.SelectedIndex = idx;
            }
        }
        else
        {
            this.Text = "Aggiungi Stampante";
            panelPairing.Visible = true;
            panelConfig.Visible = false;
            // Save stays disabled until pairing returns an instance GUID; in edit mode it keeps
            // its default enabled state.
            btnSave.Enabled = false;
        }
    }

    private void LoadWindowsPrinters()
    {
        cboWindowsPrinter.Items.Clear();
        foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
        {
            cboWindowsPrinter.Items.Add(printer);
        }
        // With no installed printers nothing is selected, so SelectedItem stays null and both test
        // print and Save refuse to continue.
        if (cboWindowsPrinter.Items.Count > 0) cboWindowsPrinter.SelectedIndex = 0;
    }

    private void LoadPrinterTypes()
    {
        // Detached while the items are rebuilt and the default is chosen, so filling the list does
        // not run the paper-size logic. LoadPaperSizes sets the paper list's initial state itself.
        cboPrinterType.SelectedIndexChanged -= cboPrinterType_SelectedIndexChanged;
        cboPrinterType.Items.Clear();
        cboPrinterType.Items.Add("ESC/POS (Termica)");
        cboPrinterType.Items.Add("Standard (GDI)");
        cboPrinterType.SelectedIndex = 0;
        cboPrinterType.SelectedIndexChanged += cboPrinterType_SelectedIndexChanged;
    }

    private void LoadPaperSizes()
    {
        cboPaperSize.Items.Clear();
        cboPaperSize.Items.Add("(Non applicabile)");
        cboPaperSize.Items.Add("A4");
        cboPaperSize.Items.Add("A5");
        cboPaperSize.Items.Add("Letter");
        cboPaperSize.Items.Add("Legal");
        cboPaperSize.SelectedIndex = 0;
        // Disabled because the default type is ESC/POS; only the type change handler enables it.
        cboPaperSize.Enabled = false;
    }

    private async void btnPair_Click(object? sender, EventArgs e)
    {
        lblPairingError.Text = "";
        string input = txtPairingJson.Text.Trim();

        if (string.IsNullOrEmpty(input))
        {
            lblPairingError.Text = "Inserisci il codice di associazione.";
            return;
        }

        string? code = null;
        string? apiBaseUrl = null;

        // Input is treated as JSON only when it starts with a brace; anything else is taken as a
        // bare code.
        if (input.StartsWith("{"))
        {
            try
            {
                using var json = JsonDocument.Parse(input);
                var root = json.RootElement;
                // Both properties are optional here. A JSON object without pairingCode leaves code
                // null and is rejected by the missing-code check below.
                if (root.TryGetProperty("pairingCode", out var pc))
                    code = pc.GetString();
                if (root.TryGetProperty("apiBaseUrl", out var url))
                    apiBaseUrl = url.GetString();
            }
            // GetString throws InvalidOperationException for a value that is not a string, such as
            // a code pasted as a number; that is refused like malformed JSON.
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                lblPairingError.Text = "Formato JSON non valido.";
                return;
            }
        }
        else
        {
            // Spaces and dashes are stripped before the length check, so " 123-456 " becomes
            // "123456" (6 characters) and passes the 4 to 10 range.
            code = input.Replace(" ", "").Replace("-", "");
            if (code.Length < 4 || code.Length > 10)
            {
                lblPairingError.Text = "Codice non valido. Inserisci il codice a 6 cifre.";
                return;
            }
        }

        if (string.IsNullOrEmpty(code))
        {
            lblPairingError.Text = "Codice di associazione mancante.";
            return;
        }

        // A server URL from the pasted JSON takes precedence; a bare code always uses the hub
        // address already stored in settings.
        string serverUrl = apiBaseUrl ?? _printerManager.Settings.HubHostAndPort;
        if (string.IsNullOrEmpty(serverUrl))
        {
            lblPairingError.Text = "URL del server non configurato.";
            return;
        }

        // The new hub address is stored before the pairing call, so it stays changed even if that
        // call then fails.
        if (!string.IsNullOrEmpty(apiBaseUrl) && apiBaseUrl != _printerManager.Settings.HubHostAndPort)
        {
            _printerManager.UpdateHubUrl(apiBaseUrl);
        }

        // Disabled for the duration of the await so repeated clicks cannot start a second pairing;
        // finally restores it on every path.
        btnPair.Enabled = false;
        btnPair.Text = "Associazione...";

        try
        {
            var (result, error) = await _pairingService.ConfirmPairingAsync(code, serverUrl);
            if (result != null && !string.IsNullOrEmpty(result.InstanceGuid))
            {
                txtInstanceGuid.Text = result.InstanceGuid;
                // The default name uses at most the first 8 characters of the GUID, so a GUID
                // beginning "3f2a9c1e-77" gives "Stampante-3f2a9c1e". Math.Min keeps shorter GUIDs
                // from throwing.
                txtName.Text = $"Stampante-{result.InstanceGuid[..Math.Min(8, result.InstanceGuid.Length)]}";
                panelPairing.Visible = false;
                panelConfig.Visible = true;
                btnSave.Enabled = true;
            }
            else
            {
                lblPairingError.Text = error ?? "Associazione fallita.";
            }
        }
        catch (Exception ex)
        {
            lblPairingError.Text = $"Errore: {ex.Message}";
        }
        finally
        {
            btnPair.Enabled = true;
            btnPair.Text = "Associa con Codice";
        }
    }

    /// <summary>
    /// Returns to the pairing panel. The current instance GUID stays in its box until a new pairing
    /// succeeds and overwrites it.
    /// </summary>
    private void btnRePair_Click(object? sender, EventArgs e)
    {
        panelConfig.Visible = false;
        panelPairing.Visible = true;
        txtPairingJson.Clear();
        lblPairingError.Text = "";
    }

    private void cboPrinterType_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Index 1 is "Standard (GDI)". Any other choice counts as ESC/POS and forces the paper
        // size back to "(Non applicabile)".
        bool isStandard = cboPrinterType.SelectedIndex == 1;
        cboPaperSize.Enabled = isStandard;
        if (!isStandard && cboPaperSize.Items.Count > 0)
        {
            cboPaperSize.SelectedIndex = 0;
        }
    }

    private async void btnTestPrint_Click(object? sender, EventArgs e)
    {
        string? printerName = cboWindowsPrinter.SelectedItem?.ToString();
        if (string.IsNullOrEmpty(printerName))
        {
            MessageBox.Show("Seleziona una stampante.", "Test Stampa",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // ESC/POS test (testo semplice con comando di taglio)
        if (cboPrinterType.SelectedIndex == 0)
        {
            string testContent = $"=== TEST STAMPA ===\n" +
                                 $"Stampante: {printerName}\n" +
                                 $"Data: {DateTime.Now:dd/MM/yyyy HH:mm:ss}\n" +
                                 $"==================\n\n\n";
            // The ticket text is encoded as UTF-8 and the cut sequence is appended after the
            // trailing blank lines, so the paper is fed out before the cut.
            byte[] ticketData = System.Text.Encoding.UTF8.GetBytes(testContent);
            // ESC/POS cut command
            ticketData = ticketData.Concat(new byte[] { 0x1D, 0x56, 0x00 }).ToArray();

            try
            {
                // A false result and a thrown exception both end in an error message; neither one
                // changes the dialog's state.
                bool success = await _rawPrinter.PrintRawAsync(printerName, ticketData);
                if (success)
                {
                    MessageBox.Show("Test di stampa inviato con successo!", "Test Stampa",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Errore durante l'invio del test di stampa.", "Test Stampa",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Errore: {ex.Message}", "Test Stampa",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        else
        {
            MessageBox.Show("Il test di stampa per stampanti standard non e ancora implementato.\n" +
                            "Usa la funzione di stampa di prova di Windows per testare la stampante.",
                "Test Stampa", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// The checks run in order and stop at the first failure, focusing the offending control where
    /// there is one.
    /// </summary>
    private void btnSave_Click(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtName.Text))
        {
            MessageBox.Show("Inserisci un nome per la stampante.", "Validazione",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtName.Focus();
            return;
        }

        if (cboWindowsPrinter.SelectedItem == null)
        {
            MessageBox.Show("Seleziona una stampante Windows.", "Validazione",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            cboWindowsPrinter.Focus();
            return;
        }

        // In add mode this box is filled only by a successful pairing, so this blocks saving an
        // unpaired printer.
        if (string.IsNullOrEmpty(txtInstanceGuid.Text))
        {
            MessageBox.Show("GUID istanza mancante. Completa l'associazione.", "Validazione",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Type index 0 maps to EscPos and anything else to Standard. PaperSize is set only for
        // Standard with a real size chosen: ESC/POS, or Standard left on "(Non applicabile)",
        // stores null.
        ResultPrinter = new PrinterConfiguration
        {
            Id = _existingPrinter?.Id ?? Guid.NewGuid().ToString(),
            Name = txtName.Text.Trim(),
            InstanceGuid = txtInstanceGuid.Text.Trim(),
            WindowsPrinterName = cboWindowsPrinter.SelectedItem.ToString() ?? "",
            PrinterType = cboPrinterType.SelectedIndex == 0
                ? LocalPrinterType.EscPos
                : LocalPrinterType.Standard,
            PaperSize = cboPrinterType.SelectedIndex == 1
                ? cboPaperSize.SelectedIndex > 0 ? cboPaperSize.SelectedItem?.ToString() : null
                : null,
            IsEnabled = chkEnabled.Checked
        };

        // The caller reads ResultPrinter only after this OK result.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void btnCancel_Click(object? sender, EventArgs e)
    {
        // Leaves ResultPrinter null so the caller makes no change.
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private System.ComponentModel.IContainer? components;

    /// <summary>
    /// Disposes the designer container when present, then lets the base form dispose its child
    /// controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Both content panels fill the same area at the same origin, and only one is shown at a time;
    /// the configuration panel starts hidden. The button panel is docked at the bottom, so Save and
    /// Cancel stay visible in both steps.
    /// </summary>
    private void InitializeComponent()
    {
        panelPairing = new Panel();
        lblPairingError = new Label();
        btnPair = new Button();
        lblPairingHint = new Label();
        txtPairingJson = new TextBox();
        lblPairingInstructions = new Label();
        lblPairingTitle = new Label();
        panelConfig = new Panel();
        btnTestPrint = new Button();
        chkEnabled = new CheckBox();
        btnRePair = new Button();
        txtInstanceGuid = new TextBox();
        lblInstanceGuid = new Label();
        cboPaperSize = new ComboBox();
        lblPaperSize = new Label();
        cboPrinterType = new ComboBox();
        lblPrinterType = new Label();
        cboWindowsPrinter = new ComboBox();
        lblWindowsPrinter = new Label();
        txtName = new TextBox();
        lblName = new Label();
        lblConfigTitle = new Label();
        panelButtons = new Panel();
        btnSave = new Button();
        btnCancel = new Button();
        panelPairing.SuspendLayout();
        panelConfig.SuspendLayout();
        panelButtons.SuspendLayout();
        SuspendLayout();

        panelPairing.Controls.Add(lblPairingError);
        panelPairing.Controls.Add(btnPair);
        panelPairing.Controls.Add(lblPairingHint);
        panelPairing.Controls.Add(txtPairingJson);
        panelPairing.Controls.Add(lblPairingInstructions);
        panelPairing.Controls.Add(lblPairingTitle);
        panelPairing.Dock = DockStyle.Fill;
        panelPairing.Location = new Point(0, 0);
        panelPairing.Name = "panelPairing";
        panelPairing.Padding = new Padding(20);
        panelPairing.Size = new Size(450, 370);
        panelPairing.TabIndex = 1;

        lblPairingError.ForeColor = Color.Red;
        lblPairingError.Location = new Point(20, 190);
        lblPairingError.Name = "lblPairingError";
        lblPairingError.Size = new Size(400, 40);
        lblPairingError.TabIndex = 0;

        btnPair.Location = new Point(20, 240);
        btnPair.Name = "btnPair";
        btnPair.Size = new Size(140, 32);
        btnPair.TabIndex = 1;
        btnPair.Text = "Associa con Codice";
        btnPair.Click += btnPair_Click;

        lblPairingHint.ForeColor = Color.Gray;
        lblPairingHint.Location = new Point(20, 160);
        lblPairingHint.Name = "lblPairingHint";
        lblPairingHint.Size = new Size(400, 25);
        lblPairingHint.TabIndex = 2;
        lblPairingHint.Text = "ℹ️ Il codice scade dopo 5 minuti. Puoi anche incollare JSON.";

        txtPairingJson.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        txtPairingJson.Font = new Font("Consolas", 14F);
        txtPairingJson.Location = new Point(20, 110);
        txtPairingJson.Multiline = true;
        txtPairingJson.Name = "txtPairingJson";
        txtPairingJson.ScrollBars = ScrollBars.Vertical;
        txtPairingJson.Size = new Size(410, 40);
        txtPairingJson.TabIndex = 3;
        txtPairingJson.TextAlign = HorizontalAlignment.Center;

        lblPairingInstructions.Dock = DockStyle.Top;
        lblPairingInstructions.Location = new Point(20, 60);
        lblPairingInstructions.Name = "lblPairingInstructions";
        lblPairingInstructions.Size = new Size(410, 50);
        lblPairingInstructions.TabIndex = 4;
        lblPairingInstructions.Text = "Inserisci il codice a 6 cifre mostrato nella pagina di amministrazione web:";

        lblPairingTitle.Dock = DockStyle.Top;
        lblPairingTitle.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        lblPairingTitle.Location = new Point(20, 20);
        lblPairingTitle.Name = "lblPairingTitle";
        lblPairingTitle.Size = new Size(410, 40);
        lblPairingTitle.TabIndex = 5;
        lblPairingTitle.Text = "Passo 1 di 2: Associazione";

        panelConfig.Controls.Add(btnTestPrint);
        panelConfig.Controls.Add(chkEnabled);
        panelConfig.Controls.Add(btnRePair);
        panelConfig.Controls.Add(txtInstanceGuid);
        panelConfig.Controls.Add(lblInstanceGuid);
        panelConfig.Controls.Add(cboPaperSize);
        panelConfig.Controls.Add(lblPaperSize);
        panelConfig.Controls.Add(cboPrinterType);
        panelConfig.Controls.Add(lblPrinterType);
        panelConfig.Controls.Add(cboWindowsPrinter);
        panelConfig.Controls.Add(lblWindowsPrinter);
        panelConfig.Controls.Add(txtName);
        panelConfig.Controls.Add(lblName);
        panelConfig.Controls.Add(lblConfigTitle);
        panelConfig.Dock = DockStyle.Fill;
        panelConfig.Location = new Point(0, 0);
        panelConfig.Name = "panelConfig";
        panelConfig.Padding = new Padding(20);
        panelConfig.Size = new Size(450, 370);
        panelConfig.TabIndex = 0;
        panelConfig.Visible = false;

        btnTestPrint.Location = new Point(160, 320);
        btnTestPrint.Name = "btnTestPrint";
        btnTestPrint.Size = new Size(120, 30);
        btnTestPrint.TabIndex = 0;
        btnTestPrint.Text = "Test Stampa";
        btnTestPrint.Click += btnTestPrint_Click;

        chkEnabled.Checked = true;
        chkEnabled.CheckState = CheckState.Checked;
        chkEnabled.Location = new Point(20, 290);
        chkEnabled.Name = "chkEnabled";
        chkEnabled.Size = new Size(200, 25);
        chkEnabled.TabIndex = 1;
        chkEnabled.Text = "Stampante abilitata";

        btnRePair.Location = new Point(340, 249);
        btnRePair.Name = "btnRePair";
        btnRePair.Size = new Size(90, 25);
        btnRePair.TabIndex = 2;
        btnRePair.Text = "Ri-Associa";
        btnRePair.Visible = false;
        btnRePair.Click += btnRePair_Click;

        txtInstanceGuid.BackColor = Color.FromArgb(245, 245, 245);
        txtInstanceGuid.Font = new Font("Consolas", 8.5F);
        txtInstanceGuid.Location = new Point(20, 252);
        txtInstanceGuid.Name = "txtInstanceGuid";
        txtInstanceGuid.ReadOnly = true;
        txtInstanceGuid.Size = new Size(310, 21);
        txtInstanceGuid.TabIndex = 3;

        lblInstanceGuid.Location = new Point(20, 230);
        lblInstanceGuid.Name = "lblInstanceGuid";
        lblInstanceGuid.Size = new Size(200, 20);
        lblInstanceGuid.TabIndex = 4;
        lblInstanceGuid.Text = "GUID Istanza (sola lettura):";

        cboPaperSize.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        cboPaperSize.DropDownStyle = ComboBoxStyle.DropDownList;
        cboPaperSize.Location = new Point(220, 192);
        cboPaperSize.Name = "cboPaperSize";
        cboPaperSize.Size = new Size(210, 23);
        cboPaperSize.TabIndex = 5;

        lblPaperSize.Location = new Point(220, 170);
        lblPaperSize.Name = "lblPaperSize";
        lblPaperSize.Size = new Size(150, 20);
        lblPaperSize.TabIndex = 6;
        lblPaperSize.Text = "Formato Carta:";

        cboPrinterType.DropDownStyle = ComboBoxStyle.DropDownList;
        cboPrinterType.Location = new Point(20, 192);
        cboPrinterType.Name = "cboPrinterType";
        cboPrinterType.Size = new Size(180, 23);
        cboPrinterType.TabIndex = 7;

        lblPrinterType.Location = new Point(20, 170);
        lblPrinterType.Name = "lblPrinterType";
        lblPrinterType.Size = new Size(150, 20);
        lblPrinterType.TabIndex = 8;
        lblPrinterType.Text = "Tipo Stampante:";

        cboWindowsPrinter.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        cboWindowsPrinter.DropDownStyle = ComboBoxStyle.DropDownList;
        cboWindowsPrinter.Location = new Point(20, 137);
        cboWindowsPrinter.Name = "cboWindowsPrinter";
        cboWindowsPrinter.Size = new Size(410, 23);
        cboWindowsPrinter.TabIndex = 9;

        lblWindowsPrinter.Location = new Point(20, 115);
        lblWindowsPrinter.Name = "lblWindowsPrinter";
        lblWindowsPrinter.Size = new Size(150, 20);
        lblWindowsPrinter.TabIndex = 10;
        lblWindowsPrinter.Text = "Stampante Windows:";

        txtName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        txtName.Location = new Point(20, 82);
        txtName.Name = "txtName";
        txtName.Size = new Size(410, 23);
        txtName.TabIndex = 11;

        lblName.Location = new Point(20, 60);
        lblName.Name = "lblName";
        lblName.Size = new Size(150, 20);
        lblName.TabIndex = 12;
        lblName.Text = "Nome Visualizzato:";

        lblConfigTitle.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        lblConfigTitle.Location = new Point(20, 20);
        lblConfigTitle.Name = "lblConfigTitle";
        lblConfigTitle.Size = new Size(400, 30);
        lblConfigTitle.TabIndex = 13;
        lblConfigTitle.Text = "Passo 2 di 2: Configurazione";

        panelButtons.Controls.Add(btnSave);
        panelButtons.Controls.Add(btnCancel);
        panelButtons.Dock = DockStyle.Bottom;
        panelButtons.Location = new Point(0, 370);
        panelButtons.Name = "panelButtons";
        panelButtons.Padding = new Padding(10);
        panelButtons.Size = new Size(450, 50);
        panelButtons.TabIndex = 2;

        btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        btnSave.Location = new Point(350, 10);
        btnSave.Name = "btnSave";
        btnSave.Size = new Size(90, 30);
        btnSave.TabIndex = 0;
        btnSave.Text = "Salva";
        btnSave.Click += btnSave_Click;

        btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        btnCancel.Location = new Point(250, 10);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(90, 30);
        btnCancel.TabIndex = 1;
        btnCancel.Text = "Annulla";
        btnCancel.Click += btnCancel_Click;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(450, 420);
        Controls.Add(panelConfig);
        Controls.Add(panelPairing);
        Controls.Add(panelButtons);
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "AddEditPrinterDialog";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Aggiungi Stampante";
        Load += AddEditPrinterDialog_Load;

        panelPairing.ResumeLayout(false);
        panelPairing.PerformLayout();
        panelConfig.ResumeLayout(false);
        panelConfig.PerformLayout();
        panelButtons.ResumeLayout(false);
        ResumeLayout(false);
    }

    #endregion

    /// <summary>
    /// These controls are assigned only by InitializeComponent, which the constructor calls before
    /// any handler can run.
    /// </summary>
    private Panel panelPairing;
    private Label lblPairingTitle;
    private Label lblPairingInstructions;
    private TextBox txtPairingJson;
    private Label lblPairingHint;
    private Label lblPairingError;
    private Button btnPair;
    private Panel panelConfig;
    private Label lblConfigTitle;
    private Label lblName;
    private TextBox txtName;
    private Label lblWindowsPrinter;
    private ComboBox cboWindowsPrinter;
    private Label lblPrinterType;
    private ComboBox cboPrinterType;
    private Label lblPaperSize;
    private ComboBox cboPaperSize;
    private Label lblInstanceGuid;
    private TextBox txtInstanceGuid;
    private Button btnRePair;
    private CheckBox chkEnabled;
    private Button btnTestPrint;
    private Panel panelButtons;
    private Button btnCancel;
    private Button btnSave;
}
