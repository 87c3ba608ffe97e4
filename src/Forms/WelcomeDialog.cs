/*
 * First-run dialog that either imports legacy per-printer profiles or records a fresh server URL,
 * then closes with DialogResult.OK. On Load it asks the migration service for legacy profiles and
 * shows exactly one of two panels that share the same area. The migrate path loops on the
 * legacy-instance check, migrates the checked profiles, reloads the printer manager and enables
 * autostart if requested. The fresh path validates the URL, saves a new AppSettings with no
 * printers, enables autostart if checked, then reloads the printer manager. On any failure the
 * dialog stays open and reports in the shared status label.
 */
using System.Drawing;
using System.Windows.Forms;
using SoldeVo.WindowsPrinterService.Models;
using SoldeVo.WindowsPrinterService.Services;
using SoldeVo.WindowsPrinterService.Utils;

namespace SoldeVo.WindowsPrinterService.Forms;

public class WelcomeDialog : Form
{
    private readonly ISettingsService _settingsService;
    private readonly IMigrationService _migrationService;
    private readonly IPrinterManager _printerManager;

    /// <summary>
    /// Null until Load runs. Item i of checkedListProfiles is added from element i of this list,
    /// and btnMigrate_Click relies on that index match.
    /// </summary>
    private List<ProfileSettings>? _legacyProfiles;
    private bool _isMigrationMode;

    /// <summary>
    /// Outcome of the legacy-instance prompt. Only the Ignore button yields ProceedAnyway; every
    /// other way of closing the prompt counts as Retry.
    /// </summary>
    private enum LegacyInstanceDialogChoice
    {
        Retry = 0,
        ProceedAnyway = 1,
    }

    public WelcomeDialog(
        ISettingsService settingsService,
        IMigrationService migrationService,
        IPrinterManager printerManager)
    {
        _settingsService = settingsService;
        _migrationService = migrationService;
        _printerManager = printerManager;

        InitializeComponent();
    }

    private void WelcomeDialog_Load(object? sender, EventArgs e)
    {
        // Discover legacy profiles
        _legacyProfiles = _migrationService.DiscoverLegacyProfiles();

        // Any legacy profile at all switches to the migration panel; an empty list shows the
        // fresh-install panel instead.
        if (_legacyProfiles.Count > 0)
        {
            _isMigrationMode = true;
            lblSubtitle.Text = "Migrazione Profili Rilevata";
            panelMigration.Visible = true;
            panelFreshInstall.Visible = false;

            // Populate legacy profiles list
            foreach (var profile in _legacyProfiles)
            {
                var displayName = $"{profile.ProfileName} ({profile.SelectedPrinter})";
                // Every profile starts checked, so pressing Import without changes migrates all of
                // them.
                checkedListProfiles.Items.Add(displayName, true);
            }
        }
        else
        {
            _isMigrationMode = false;
            panelMigration.Visible = false;
            panelFreshInstall.Visible = true;
        }
    }

    private void btnMigrate_Click(object? sender, EventArgs e)
    {
        // With no profiles there is nothing to import, so the dialog closes as successful without
        // calling the migration service.
        if (_legacyProfiles == null || _legacyProfiles.Count == 0)
        {
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        // Get selected profiles
        var selectedProfiles = new List<ProfileSettings>();
        // Maps checked rows back by position. Reordering, sorting or filtering the list items
        // would import the wrong profiles.
        for (int i = 0; i < checkedListProfiles.Items.Count; i++)
        {
            if (checkedListProfiles.GetItemChecked(i))
            {
                selectedProfiles.Add(_legacyProfiles[i]);
            }
        }

        // An empty selection keeps the dialog open; the migration service is not called.
        if (selectedProfiles.Count == 0)
        {
            lblStatus.Text = "Seleziona almeno un profilo da importare.";
            return;
        }

        // Disable controls during migration
        btnMigrate.Enabled = false;
        btnMigrate.Text = "Importazione...";
        lblStatus.Text = "";
        lblStatus.ForeColor = Color.Blue;
        lblStatus.Text = "Migrazione in corso...";
        // Pumps pending messages so the disabled button and the status text repaint before the
        // synchronous work below blocks the UI thread.
        Application.DoEvents();

        try
        {
            // Check for running legacy instances BEFORE migration so the user can close
            // the old app and retry, instead of leaving it silently running on old settings.
            var proceedWithLegacyRunning = false;
            // Only Detected keeps the loop going. NotDetected and DetectionFailed both fall
            // through with proceedWithLegacyRunning still false. Example: Detected, user picks
            // Retry, the recheck returns NotDetected, and migration runs with false.
            while (_migrationService.CheckForRunningLegacyInstance() == LegacyInstanceCheckResult.Detected)
            {
                var choice = ShowLegacyInstanceRunningDialog();
                if (choice == LegacyInstanceDialogChoice.ProceedAnyway)
                {
                    proceedWithLegacyRunning = true;
                    break;
                }
                // Retry button: loop rechecks whether the old app has been closed.
            }

            // Perform migration
            var result = _migrationService.MigrateFromLegacyProfiles(selectedProfiles, proceedWithLegacyRunning);

            // The printer manager is reloaded only after a successful migration, so it picks up
            // the imported printers before the dialog closes.
            if (result.Success)
            {
                // Reload printer manager
                _printerManager.ReloadSettings();

                // Set up auto-start if configured
                if (result.Settings.AutoStartEnabled)
                {
                    // Autostart is only ever switched on here, never off, and only when the
                    // migrated settings ask for it.
                    StartupManager.SetAutoStart(true);
                }

                var message = $"Migrazione completata.\n\n" +
                              $"Stampanti importate: {result.MigratedProfiles.Count}";

                if (result.Warnings.Count > 0)
                {
                    message += $"\n\nAvvisi:\n- {string.Join("\n- ", result.Warnings)}";
                }

                MessageBox.Show(message, "Migrazione Completata",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // On failure the dialog stays open, so the user can change the selection and try
                // again. The finally block re-enables the button.
                lblStatus.ForeColor = Color.Red;
                lblStatus.Text = "Migrazione non riuscita: nessuna stampante importata.";

                var details = result.Warnings.Count > 0 ? $"- {string.Join("\n- ", result.Warnings)}" : "Nessuna stampante è stata importata.";
                MessageBox.Show(details, "Migrazione Non Riuscita",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the instance check, the migration, the reload or autostart all end
            // up here, and the dialog stays open.
            lblStatus.ForeColor = Color.Red;
            lblStatus.Text = $"Errore: {ex.Message}";
        }
        finally
        {
            // Runs on every path, including after Close() on success, so the button label is
            // always restored.
            btnMigrate.Enabled = true;
            btnMigrate.Text = "Importa e Continua";
        }
    }

    /// <summary>
    /// Builds a modal prompt that is not owned by the designer. Closing it with the title-bar X
    /// returns Cancel, which maps to Retry, so the caller checks again instead of proceeding.
    /// </summary>
    private LegacyInstanceDialogChoice ShowLegacyInstanceRunningDialog()
    {
        using var customDialog = new Form
        {
            Text = "Un'altra istanza è in esecuzione",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(420, 190),
            Font = new Font("Segoe UI", 9F),
        };

        var label = new Label
        {
            Location = new Point(20, 20),
            Size = new Size(380, 100),
            Text = "Abbiamo rilevato un'altra copia dell'applicazione ancora in esecuzione con la vecchia configurazione.\n\nSe continui, le due applicazioni si contenderanno le stesse stampanti e le comande potrebbero essere stampate dall'installazione sbagliata.",
        };

        var btnRetry = new Button
        {
            Text = "Ho chiuso la vecchia app, riprova",
            Location = new Point(20, 135),
            Size = new Size(220, 32),
            DialogResult = DialogResult.Retry,
        };

        var btnProceed = new Button
        {
            Text = "Continua comunque",
            Location = new Point(250, 135),
            Size = new Size(150, 32),
            DialogResult = DialogResult.Ignore,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.Gray,
        };

        customDialog.Controls.Add(label);
        customDialog.Controls.Add(btnRetry);
        customDialog.Controls.Add(btnProceed);

        // Enter triggers the Retry button, so the default choice never overrides the running
        // instance.
        customDialog.AcceptButton = btnRetry;

        // Owned by this dialog, so CenterParent centres the prompt over it.
        var result = customDialog.ShowDialog(this);
        return result == DialogResult.Ignore ? LegacyInstanceDialogChoice.ProceedAnyway : LegacyInstanceDialogChoice.Retry;
    }

    private void btnStart_Click(object? sender, EventArgs e)
    {
        // Validate and save server URL
        var serverUrl = txtServerUrl.Text.Trim();

        // An empty URL skips validation and is saved as empty.
        if (!string.IsNullOrEmpty(serverUrl))
        {
            if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var parsed)
                || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
            {
                lblStatus.ForeColor = Color.Red;
                lblStatus.Text = "L'URL del server non e valido.";
                txtServerUrl.Focus();
                return;
            }
        }

        // Replaces the stored settings with a fresh object whose printer list is empty.
        var settings = new AppSettings
        {
            HubHostAndPort = serverUrl, // Empty is OK, user can configure later
            AutoStartEnabled = chkAutoStart.Checked,
            Printers = new List<PrinterConfiguration>(),
        };
        try
        {
            // The save happens before ReloadSettings is called below, so the reload runs after the new
            // settings are written.
            _settingsService.SaveSettings(settings);

            // Set up auto-start
            if (chkAutoStart.Checked)
            {
                StartupManager.SetAutoStart(true);
            }

            // Reload printer manager with new settings
            _printerManager.ReloadSettings();
        }
        catch (Exception ex)
        {
            // A failed save or reload keeps the dialog open, as on the migrate path.
            lblStatus.ForeColor = Color.Red;
            lblStatus.Text = $"Errore: {ex.Message}";
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    private System.ComponentModel.IContainer? components = null;

    /// <summary>
    /// Disposes the components container when disposing is true. Child controls are disposed by the
    /// base Form.
    /// </summary>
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
    /// Lays out the controls by hand. Both panels occupy the same 460x280 area at (20,90) and start
    /// hidden, and WelcomeDialog_Load decides which one becomes visible. lblStatus sits below both
    /// panels and is shared by both flows.
    /// </summary>
    private void InitializeComponent()
    {
        lblTitle = new Label();
        lblSubtitle = new Label();
        panelMigration = new Panel();
        lblMigrationInfo = new Label();
        checkedListProfiles = new CheckedListBox();
        lblMigrationWarning = new Label();
        btnMigrate = new Button();
        panelFreshInstall = new Panel();
        lblFreshInstallInfo = new Label();
        lblServerUrlLabel = new Label();
        txtServerUrl = new TextBox();
        lblServerUrlHint = new Label();
        chkAutoStart = new CheckBox();
        btnStart = new Button();
        lblStatus = new Label();

        // Title
        lblTitle.Location = new Point(20, 20);
        lblTitle.Size = new Size(460, 35);
        lblTitle.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
        lblTitle.Text = "Benvenuto in SoldeVo Printer Service";

        // Subtitle
        lblSubtitle.Location = new Point(20, 55);
        lblSubtitle.Size = new Size(460, 25);
        lblSubtitle.Font = new Font("Segoe UI", 10F);
        lblSubtitle.ForeColor = Color.Gray;
        lblSubtitle.Text = "Configurazione Iniziale";

        // Migration panel
        panelMigration.Location = new Point(20, 90);
        panelMigration.Size = new Size(460, 280);
        panelMigration.Visible = false;
        panelMigration.Controls.Add(lblMigrationInfo);
        panelMigration.Controls.Add(checkedListProfiles);
        panelMigration.Controls.Add(lblMigrationWarning);
        panelMigration.Controls.Add(btnMigrate);

        lblMigrationInfo.Location = new Point(0, 0);
        lblMigrationInfo.Size = new Size(460, 50);
        lblMigrationInfo.Text = "Abbiamo trovato profili dalla versione precedente. Nella nuova versione, tutte le stampanti sono gestite da un'unica istanza dell'applicazione.";

        checkedListProfiles.Location = new Point(0, 55);
        checkedListProfiles.Size = new Size(460, 120);
        checkedListProfiles.CheckOnClick = true;
        checkedListProfiles.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        lblMigrationWarning.Location = new Point(0, 185);
        lblMigrationWarning.Size = new Size(460, 50);
        lblMigrationWarning.ForeColor = Color.DarkOrange;
        lblMigrationWarning.Text = "I profili selezionati verranno importati. I file originali saranno archiviati (non eliminati). I collegamenti di avvio automatico precedenti verranno rimossi.";

        btnMigrate.Location = new Point(310, 245);
        btnMigrate.Size = new Size(150, 32);
        btnMigrate.Text = "Importa e Continua";
        btnMigrate.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        btnMigrate.Click += btnMigrate_Click;

        // Fresh install panel
        panelFreshInstall.Location = new Point(20, 90);
        panelFreshInstall.Size = new Size(460, 280);
        panelFreshInstall.Visible = false;
        panelFreshInstall.Controls.Add(lblFreshInstallInfo);
        panelFreshInstall.Controls.Add(lblServerUrlLabel);
        panelFreshInstall.Controls.Add(txtServerUrl);
        panelFreshInstall.Controls.Add(lblServerUrlHint);
        panelFreshInstall.Controls.Add(chkAutoStart);
        panelFreshInstall.Controls.Add(btnStart);

        lblFreshInstallInfo.Location = new Point(0, 0);
        lblFreshInstallInfo.Size = new Size(460, 40);
        lblFreshInstallInfo.Text = "Per iniziare, inserisci l'URL del server SoldeVo. Dopo aver configurato il server, potrai aggiungere stampanti dalla dashboard principale.";

        lblServerUrlLabel.Location = new Point(0, 50);
        lblServerUrlLabel.Size = new Size(100, 20);
        lblServerUrlLabel.Text = "URL Server:";

        txtServerUrl.Location = new Point(0, 72);
        txtServerUrl.Size = new Size(460, 25);
        txtServerUrl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        lblServerUrlHint.Location = new Point(0, 100);
        lblServerUrlHint.Size = new Size(460, 20);
        lblServerUrlHint.ForeColor = Color.Gray;
        lblServerUrlHint.Font = new Font("Segoe UI", 8F);
        lblServerUrlHint.Text = "Puoi anche configurare il server successivamente nelle impostazioni.";

        chkAutoStart.Location = new Point(0, 140);
        chkAutoStart.Size = new Size(300, 25);
        chkAutoStart.Text = "Avvia automaticamente con Windows";
        chkAutoStart.Checked = true;

        btnStart.Location = new Point(370, 245);
        btnStart.Size = new Size(90, 32);
        btnStart.Text = "Inizia";
        btnStart.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        btnStart.Click += btnStart_Click;

        // Status label
        lblStatus.Location = new Point(20, 380);
        lblStatus.Size = new Size(460, 25);
        lblStatus.ForeColor = Color.Red;
        lblStatus.Text = "";
        lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(500, 420);
        Controls.Add(lblTitle);
        Controls.Add(lblSubtitle);
        Controls.Add(panelMigration);
        Controls.Add(panelFreshInstall);
        Controls.Add(lblStatus);
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "SoldeVo Printer Service";
        Load += WelcomeDialog_Load;

        panelMigration.ResumeLayout(false);
        panelFreshInstall.ResumeLayout(false);
        panelFreshInstall.PerformLayout();
        ResumeLayout(false);
    }

    #endregion

    /// <summary>
    /// The null! initialisers only satisfy nullable analysis. The constructor assigns every control
    /// through InitializeComponent before any handler can run.
    /// </summary>
    private Label lblTitle = null!;
    private Label lblSubtitle = null!;
    private Panel panelMigration = null!;
    private Label lblMigrationInfo = null!;
    private CheckedListBox checkedListProfiles = null!;
    private Label lblMigrationWarning = null!;
    private Button btnMigrate = null!;
    private Panel panelFreshInstall = null!;
    private Label lblFreshInstallInfo = null!;
    private Label lblServerUrlLabel = null!;
    private TextBox txtServerUrl = null!;
    private Label lblServerUrlHint = null!;
    private CheckBox chkAutoStart = null!;
    private Button btnStart = null!;
    private Label lblStatus = null!;
}
