namespace SoldeVo.WindowsPrinterService.Forms;

partial class PrinterDashboardForm
{
    // Header panel
    private Panel panelHeader = null!;
    private Label lblServerUrl = null!;
    private Label lblServerStatus = null!;

    // Printers panel
    private Panel panelPrinters = null!;
    private Label lblPrintersTitle = null!;
    private Button btnAddPrinter = null!;
    private ListView listViewPrinters = null!;
    private ColumnHeader colStatus = null!;
    private ColumnHeader colName = null!;
    private ColumnHeader colWindowsPrinter = null!;
    private ColumnHeader colQueue = null!;
    private ColumnHeader colType = null!;
    private ColumnHeader colActions = null!;
    private Label lblLegend = null!;
    private ContextMenuStrip contextMenuPrinter = null!;
    private ToolStripMenuItem menuItemEdit = null!;
    private ToolStripMenuItem menuItemTestPrint = null!;
    private ToolStripMenuItem menuItemPrintNext = null!;
    private ToolStripSeparator menuItemSeparator1 = null!;
    private ToolStripMenuItem menuItemToggleEnabled = null!;
    private ToolStripMenuItem menuItemRemove = null!;

    // Log panel
    private Panel panelLog = null!;
    private Label lblLogTitle = null!;
    private ListBox listBoxLog = null!;
    private ContextMenuStrip contextMenuLog = null!;
    private ToolStripMenuItem menuItemCopyLog = null!;
    private ToolStripMenuItem menuItemCopyAllLogs = null!;
    private ToolStripMenuItem menuItemClearLogs = null!;

    // Actions panel
    private Panel panelActions = null!;
    private GroupBox grpAzioniRapide = null!;
    private Label lblQuickPrint = null!;
    private ComboBox cboQuickPrintPrinter = null!;
    private Button btnQuickPrint = null!;
    private Button btnSettings = null!;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            UnsubscribeFromServiceEvents();
            components?.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();

        // Header panel
        panelHeader = new Panel();
        lblServerUrl = new Label();
        lblServerStatus = new Label();

        // Printers panel
        panelPrinters = new Panel();
        lblPrintersTitle = new Label();
        btnAddPrinter = new Button();
        listViewPrinters = new ListView();
        colStatus = new ColumnHeader();
        colName = new ColumnHeader();
        colWindowsPrinter = new ColumnHeader();
        colQueue = new ColumnHeader();
        colType = new ColumnHeader();
        colActions = new ColumnHeader();
        lblLegend = new Label();
        contextMenuPrinter = new ContextMenuStrip(components);
        menuItemEdit = new ToolStripMenuItem();
        menuItemTestPrint = new ToolStripMenuItem();
        menuItemPrintNext = new ToolStripMenuItem();
        menuItemSeparator1 = new ToolStripSeparator();
        menuItemToggleEnabled = new ToolStripMenuItem();
        menuItemRemove = new ToolStripMenuItem();

        // Log panel
        panelLog = new Panel();
        lblLogTitle = new Label();
        listBoxLog = new ListBox();
        contextMenuLog = new ContextMenuStrip(components);
        menuItemCopyLog = new ToolStripMenuItem();
        menuItemCopyAllLogs = new ToolStripMenuItem();
        menuItemClearLogs = new ToolStripMenuItem();

        // Actions panel
        panelActions = new Panel();
        grpAzioniRapide = new GroupBox();
        lblQuickPrint = new Label();
        cboQuickPrintPrinter = new ComboBox();
        btnQuickPrint = new Button();
        btnSettings = new Button();

        panelHeader.SuspendLayout();
        panelPrinters.SuspendLayout();
        contextMenuPrinter.SuspendLayout();
        panelLog.SuspendLayout();
        contextMenuLog.SuspendLayout();
        panelActions.SuspendLayout();
        grpAzioniRapide.SuspendLayout();
        SuspendLayout();

        // panelHeader
        panelHeader.BackColor = Color.FromArgb(240, 240, 240);
        panelHeader.Controls.Add(lblServerStatus);
        panelHeader.Controls.Add(lblServerUrl);
        panelHeader.Dock = DockStyle.Top;
        panelHeader.Location = new Point(0, 0);
        panelHeader.Name = "panelHeader";
        panelHeader.Padding = new Padding(15, 10, 15, 10);
        panelHeader.Size = new Size(700, 40);
        panelHeader.TabIndex = 0;

        // lblServerUrl
        lblServerUrl.AutoSize = true;
        lblServerUrl.Font = new Font("Segoe UI", 9F);
        lblServerUrl.Location = new Point(15, 12);
        lblServerUrl.Name = "lblServerUrl";
        lblServerUrl.Size = new Size(133, 15);
        lblServerUrl.TabIndex = 0;
        lblServerUrl.Text = "Server: Non configurato";

        // lblServerStatus
        lblServerStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblServerStatus.AutoSize = true;
        lblServerStatus.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblServerStatus.ForeColor = Color.Gray;
        lblServerStatus.Location = new Point(580, 12);
        lblServerStatus.Name = "lblServerStatus";
        lblServerStatus.Size = new Size(100, 15);
        lblServerStatus.TabIndex = 1;
        lblServerStatus.Text = "Non connesso";

        // panelPrinters
        panelPrinters.Controls.Add(listViewPrinters);
        panelPrinters.Controls.Add(lblLegend);
        panelPrinters.Controls.Add(btnAddPrinter);
        panelPrinters.Controls.Add(lblPrintersTitle);
        panelPrinters.Dock = DockStyle.Top;
        panelPrinters.Location = new Point(0, 40);
        panelPrinters.Name = "panelPrinters";
        panelPrinters.Padding = new Padding(15, 5, 15, 10);
        panelPrinters.Size = new Size(700, 230);
        panelPrinters.TabIndex = 1;

        // lblPrintersTitle
        lblPrintersTitle.AutoSize = true;
        lblPrintersTitle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblPrintersTitle.Location = new Point(15, 8);
        lblPrintersTitle.Name = "lblPrintersTitle";
        lblPrintersTitle.Size = new Size(160, 19);
        lblPrintersTitle.TabIndex = 0;
        lblPrintersTitle.Text = "Stampanti Configurate";

        // btnAddPrinter
        btnAddPrinter.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnAddPrinter.Location = new Point(585, 5);
        btnAddPrinter.Name = "btnAddPrinter";
        btnAddPrinter.Size = new Size(100, 26);
        btnAddPrinter.TabIndex = 1;
        btnAddPrinter.Text = "+ Aggiungi";
        btnAddPrinter.Click += btnAddPrinter_Click;

        // listViewPrinters
        listViewPrinters.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        listViewPrinters.Columns.AddRange(new ColumnHeader[] { colStatus, colName, colWindowsPrinter, colQueue, colType, colActions });
        listViewPrinters.ContextMenuStrip = contextMenuPrinter;
        listViewPrinters.FullRowSelect = true;
        listViewPrinters.GridLines = true;
        listViewPrinters.Location = new Point(15, 35);
        listViewPrinters.MultiSelect = false;
        listViewPrinters.Name = "listViewPrinters";
        listViewPrinters.Size = new Size(670, 160);
        listViewPrinters.TabIndex = 2;
        listViewPrinters.UseCompatibleStateImageBehavior = false;
        listViewPrinters.View = View.Details;
        listViewPrinters.MouseDoubleClick += listViewPrinters_MouseDoubleClick;
        listViewPrinters.MouseClick += listViewPrinters_MouseClick;

        // Columns
        colStatus.Text = "Stato";
        colStatus.Width = 50;
        colName.Text = "Nome";
        colName.Width = 130;
        colWindowsPrinter.Text = "Stampante Windows";
        colWindowsPrinter.Width = 220;
        colQueue.Text = "Coda";
        colQueue.Width = 50;
        colType.Text = "Tipo";
        colType.Width = 80;
        colActions.Text = "Azioni";
        colActions.Width = 60;
        colActions.TextAlign = HorizontalAlignment.Center;

        // lblLegend
        lblLegend.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        lblLegend.AutoSize = true;
        lblLegend.Font = new Font("Segoe UI", 8F);
        lblLegend.ForeColor = Color.Gray;
        lblLegend.Location = new Point(15, 200);
        lblLegend.Name = "lblLegend";
        lblLegend.Size = new Size(300, 13);
        lblLegend.TabIndex = 3;
        lblLegend.Text = "Legenda: ● Connesso  ○ Disconnesso  ◌ Disabilitato";

        // contextMenuPrinter
        contextMenuPrinter.Items.AddRange(new ToolStripItem[] { menuItemEdit, menuItemTestPrint, menuItemPrintNext, menuItemSeparator1, menuItemToggleEnabled, menuItemRemove });
        contextMenuPrinter.Name = "contextMenuPrinter";
        contextMenuPrinter.Size = new Size(244, 120);
        contextMenuPrinter.Opening += contextMenuPrinter_Opening;

        // Context menu items
        menuItemEdit.Name = "menuItemEdit";
        menuItemEdit.Size = new Size(243, 22);
        menuItemEdit.Text = "Modifica...";
        menuItemEdit.Click += menuItemEdit_Click;

        menuItemTestPrint.Name = "menuItemTestPrint";
        menuItemTestPrint.Size = new Size(243, 22);
        menuItemTestPrint.Text = "Stampa di Test";
        menuItemTestPrint.Click += menuItemTestPrint_Click;

        menuItemPrintNext.Name = "menuItemPrintNext";
        menuItemPrintNext.Size = new Size(243, 22);
        menuItemPrintNext.Text = "Stampa Prossimo (On-Demand)";
        menuItemPrintNext.Click += menuItemPrintNext_Click;

        menuItemSeparator1.Name = "menuItemSeparator1";
        menuItemSeparator1.Size = new Size(240, 6);

        menuItemToggleEnabled.Name = "menuItemToggleEnabled";
        menuItemToggleEnabled.Size = new Size(243, 22);
        menuItemToggleEnabled.Text = "Disabilita";
        menuItemToggleEnabled.Click += menuItemToggleEnabled_Click;

        menuItemRemove.Name = "menuItemRemove";
        menuItemRemove.Size = new Size(243, 22);
        menuItemRemove.Text = "Rimuovi...";
        menuItemRemove.Click += menuItemRemove_Click;

        // panelLog
        panelLog.Controls.Add(listBoxLog);
        panelLog.Controls.Add(lblLogTitle);
        panelLog.Dock = DockStyle.Fill;
        panelLog.Location = new Point(0, 270);
        panelLog.Name = "panelLog";
        panelLog.Padding = new Padding(15, 5, 15, 5);
        panelLog.Size = new Size(700, 150);
        panelLog.TabIndex = 2;

        // lblLogTitle
        lblLogTitle.Dock = DockStyle.Top;
        lblLogTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblLogTitle.Location = new Point(15, 5);
        lblLogTitle.Name = "lblLogTitle";
        lblLogTitle.Size = new Size(670, 20);
        lblLogTitle.TabIndex = 0;
        lblLogTitle.Text = "Log Attivita";

        // listBoxLog
        listBoxLog.ContextMenuStrip = contextMenuLog;
        listBoxLog.Dock = DockStyle.Fill;
        listBoxLog.Font = new Font("Consolas", 8.5F);
        listBoxLog.IntegralHeight = false;
        listBoxLog.Location = new Point(15, 25);
        listBoxLog.Name = "listBoxLog";
        listBoxLog.SelectionMode = SelectionMode.MultiExtended;
        listBoxLog.Size = new Size(670, 120);
        listBoxLog.TabIndex = 1;

        // contextMenuLog
        contextMenuLog.Items.AddRange(new ToolStripItem[] { menuItemCopyLog, menuItemCopyAllLogs, menuItemClearLogs });
        contextMenuLog.Name = "contextMenuLog";
        contextMenuLog.Size = new Size(207, 70);

        menuItemCopyLog.Name = "menuItemCopyLog";
        menuItemCopyLog.ShortcutKeys = Keys.Control | Keys.C;
        menuItemCopyLog.Size = new Size(206, 22);
        menuItemCopyLog.Text = "Copia Selezionati";
        menuItemCopyLog.Click += menuItemCopyLog_Click;

        menuItemCopyAllLogs.Name = "menuItemCopyAllLogs";
        menuItemCopyAllLogs.Size = new Size(206, 22);
        menuItemCopyAllLogs.Text = "Copia Tutto";
        menuItemCopyAllLogs.Click += menuItemCopyAllLogs_Click;

        menuItemClearLogs.Name = "menuItemClearLogs";
        menuItemClearLogs.Size = new Size(206, 22);
        menuItemClearLogs.Text = "Cancella Log";
        menuItemClearLogs.Click += menuItemClearLogs_Click;

        // panelActions
        panelActions.Controls.Add(grpAzioniRapide);
        panelActions.Dock = DockStyle.Bottom;
        panelActions.Location = new Point(0, 420);
        panelActions.Name = "panelActions";
        panelActions.Padding = new Padding(15, 5, 15, 10);
        panelActions.Size = new Size(700, 70);
        panelActions.TabIndex = 3;

        // grpAzioniRapide
        grpAzioniRapide.Controls.Add(lblQuickPrint);
        grpAzioniRapide.Controls.Add(cboQuickPrintPrinter);
        grpAzioniRapide.Controls.Add(btnQuickPrint);
        grpAzioniRapide.Controls.Add(btnSettings);
        grpAzioniRapide.Dock = DockStyle.Fill;
        grpAzioniRapide.Location = new Point(15, 5);
        grpAzioniRapide.Name = "grpAzioniRapide";
        grpAzioniRapide.Size = new Size(670, 55);
        grpAzioniRapide.TabIndex = 0;
        grpAzioniRapide.TabStop = false;
        grpAzioniRapide.Text = "Azioni Rapide";

        // lblQuickPrint
        lblQuickPrint.AutoSize = true;
        lblQuickPrint.Location = new Point(15, 25);
        lblQuickPrint.Name = "lblQuickPrint";
        lblQuickPrint.Size = new Size(97, 15);
        lblQuickPrint.TabIndex = 0;
        lblQuickPrint.Text = "Stampa Prossimo:";

        // cboQuickPrintPrinter
        cboQuickPrintPrinter.DropDownStyle = ComboBoxStyle.DropDownList;
        cboQuickPrintPrinter.Location = new Point(120, 22);
        cboQuickPrintPrinter.Name = "cboQuickPrintPrinter";
        cboQuickPrintPrinter.Size = new Size(200, 23);
        cboQuickPrintPrinter.TabIndex = 1;

        // btnQuickPrint
        btnQuickPrint.Location = new Point(330, 21);
        btnQuickPrint.Name = "btnQuickPrint";
        btnQuickPrint.Size = new Size(75, 25);
        btnQuickPrint.TabIndex = 2;
        btnQuickPrint.Text = "Stampa";
        btnQuickPrint.Click += btnQuickPrint_Click;

        // btnSettings
        btnSettings.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnSettings.Location = new Point(550, 21);
        btnSettings.Name = "btnSettings";
        btnSettings.Size = new Size(110, 25);
        btnSettings.TabIndex = 3;
        btnSettings.Text = "Impostazioni";
        btnSettings.Click += btnSettings_Click;

        // PrinterDashboardForm
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(700, 490);
        Controls.Add(panelLog);
        Controls.Add(panelActions);
        Controls.Add(panelPrinters);
        Controls.Add(panelHeader);
        Font = new Font("Segoe UI", 9F);
        MinimumSize = new Size(600, 450);
        Name = "PrinterDashboardForm";
        Text = "SoldeVo Printer Service";
        FormClosing += PrinterDashboardForm_FormClosing;
        Load += PrinterDashboardForm_Load;

        panelHeader.ResumeLayout(false);
        panelHeader.PerformLayout();
        panelPrinters.ResumeLayout(false);
        panelPrinters.PerformLayout();
        contextMenuPrinter.ResumeLayout(false);
        panelLog.ResumeLayout(false);
        contextMenuLog.ResumeLayout(false);
        panelActions.ResumeLayout(false);
        grpAzioniRapide.ResumeLayout(false);
        grpAzioniRapide.PerformLayout();
        ResumeLayout(false);
    }

    #endregion
}
