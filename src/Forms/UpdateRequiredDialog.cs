/*
 * Blocking modal shown when the server requires a newer version of this program. It shows this
 * version, the minimum the server accepts and the server's version, and opens the release notes
 * through the shell when their URL is an absolute http or https address. The caller stops the
 * application once it is closed.
 */
using System.Diagnostics;

namespace SoldeVo.WindowsPrinterService.Forms;

public class UpdateRequiredDialog : Form
{
    private readonly string? _releaseNotesUrl;

    public UpdateRequiredDialog(string? ownVersion, string? minRequiredVersion, string? serverVersion, string? releaseNotesUrl)
    {
        _releaseNotesUrl = releaseNotesUrl;

        var lblTitle = new Label
        {
            Location = new Point(20, 20),
            Size = new Size(420, 30),
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            ForeColor = Color.FromArgb(114, 28, 36),
            Text = "Aggiornamento obbligatorio",
        };

        var lblMessage = new Label
        {
            Location = new Point(20, 55),
            Size = new Size(420, 110),
            Text = "Questa versione di SoldeVo Printer Service è troppo vecchia per il server e non può collegarsi.\n" +
                   "Installa la nuova versione per continuare a stampare.\n\n" +
                   $"Versione installata: {ownVersion ?? "?"}\n" +
                   $"Versione minima richiesta: {minRequiredVersion ?? "?"}\n" +
                   $"Versione del server: {serverVersion ?? "?"}",
        };

        var linkReleaseNotes = new LinkLabel
        {
            Location = new Point(20, 170),
            Size = new Size(300, 20),
            Text = "Apri le note di rilascio",
            Visible = IsWebUrl(releaseNotesUrl),
        };
        linkReleaseNotes.LinkClicked += (_, _) => OpenReleaseNotes();

        var btnClose = new Button
        {
            Location = new Point(350, 200),
            Size = new Size(90, 32),
            Text = "Chiudi",
            DialogResult = DialogResult.OK,
        };

        Controls.Add(lblTitle);
        Controls.Add(lblMessage);
        Controls.Add(linkReleaseNotes);
        Controls.Add(btnClose);
        AcceptButton = btnClose;
        ClientSize = new Size(460, 250);
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        Text = "SoldeVo Printer Service - Aggiornamento richiesto";
    }

    private static bool IsWebUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private void OpenReleaseNotes()
    {
        if (IsWebUrl(_releaseNotesUrl))
        {
            Process.Start(new ProcessStartInfo(_releaseNotesUrl!) { UseShellExecute = true });
        }
    }
}
