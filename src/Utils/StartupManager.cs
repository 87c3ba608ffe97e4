/*
 * Turns launch at Windows logon on or off by creating or deleting a shell shortcut in the current
 * user's Startup folder, and reports whether that shortcut exists. The current entry point uses
 * one fixed shortcut name that starts the executable with no arguments. An older entry point names
 * the shortcut after a profile and passes the profile's instance GUID on the command line. Both
 * build the shortcut through the Shell link COM object: COM is initialized for the calling thread,
 * the link is created, filled in and saved through its file-persistence interface, then released
 * before COM is uninitialized in a finally block. Failures are written to the console and shown in
 * an error message box rather than thrown to the caller.
 */
using System.Runtime.InteropServices; // Required for Marshal
using Windows.Win32.UI.Shell; // For Shell interfaces
using Windows.Win32; // For PInvoke entry points
using Windows.Win32.System.Com;     // For COM context
using Windows.Win32.Foundation; // For BOOL
using SoldeVo.WindowsPrinterService.Models; // For ProfileSettings (used in SetAutoStart)

namespace SoldeVo.WindowsPrinterService.Utils
{
    /// <summary>
    /// Gestisce le operazioni relative all'avvio automatico dell'applicazione all'accensione di Windows.
    /// </summary>
    public static class StartupManager
    {
        /// <summary>
        /// SetAutoStart and IsAutoStartEnabled both build the path from this name, so the check
        /// finds exactly the file that the switch creates or deletes.
        /// </summary>
        private const string ShortcutName = "SoldeVo Printer Service.lnk";

        /// <summary>
        /// Any exception, including COM failures thrown by CreateShortcut, is caught below and
        /// shown to the user, so callers never see a failure from this method.
        /// </summary>
        public static void SetAutoStart(bool enable)
        {
            try
            {
                string startupPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                string shortcutPath = Path.Combine(startupPath, ShortcutName);

                if (enable)
                {
                    string executablePath = Application.ExecutablePath; // Assuming this refers to the main app
                    // An empty executable path stops here with only a console message, so no
                    // shortcut is made and no dialog is shown.
                    if (string.IsNullOrEmpty(executablePath))
                    {
                        Console.WriteLine("Error: Application.ExecutablePath is null or empty. Cannot create autostart shortcut.");
                        return;
                    }

                    // For a single instance, we don't need to pass specific arguments for profiles.
                    // If null, the shortcut will just call the executable.

                    CreateShortcut(shortcutPath, executablePath, null, $"Avvia SoldeVo Printer Service");
                    Console.WriteLine($"Autostart shortcut created at '{shortcutPath}'.");
                }
                else
                {
                    // Deleting only when the file is present makes disabling a silent no-op if the
                    // shortcut is already gone.
                    if (File.Exists(shortcutPath))
                    {
                        File.Delete(shortcutPath);
                        Console.WriteLine($"Autostart shortcut removed from '{shortcutPath}'.");
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches HRESULT failures from CoInitializeEx or CoCreateInstance and
                // the InvalidOperationException that CreateShortcut throws for a failed cast.
                Console.WriteLine($"Error managing autostart: {ex.Message}");
                System.Windows.Forms.MessageBox.Show($"Errore durante la gestione dell'avvio automatico:\n{ex.Message}",
                    "Errore Avvio Automatico", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The result rests only on whether the fixed-name shortcut file exists; profile shortcuts
        /// made by the older method are not counted, and the shortcut's target is not checked.
        /// </summary>
        public static bool IsAutoStartEnabled()
        {
            string startupPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            string shortcutPath = Path.Combine(startupPath, ShortcutName);
            return File.Exists(shortcutPath);
        }

        [Obsolete("Use SetAutoStart(bool enable) for the new multi-printer architecture.")]
        public static unsafe void SetAutoStart(ProfileSettings? profile, bool enable)
        {
            // A missing profile, name or GUID returns after a console message, so nothing is
            // created or deleted.
            if (profile == null || string.IsNullOrEmpty(profile.ProfileName) || string.IsNullOrEmpty(profile.InstanceGuid))
            {
                Console.WriteLine("Error: Profile, ProfileName, or InstanceGuid is null/empty. Cannot manage autostart.");
                return;
            }

            try
            {
                // Usa la cartella di avvio dell'utente corrente.
                string startupPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                // Sanifica il nome del profilo per l'uso nel nome del file
                string safeProfileName = string.Join("_", profile.ProfileName.Split(Path.GetInvalidFileNameChars()));
                // Invalid file-name characters were split out and the pieces joined with
                // underscores, so a name like Cassa/1 becomes Cassa_1; two names such as A/B and
                // A:B therefore map to the same shortcut file.
                string profileShortcutName = $"SoldeVo Printer - {safeProfileName}.lnk";
                string profileShortcutPath = Path.Combine(startupPath, profileShortcutName);

                if (enable)
                {
                    var executablePath = Application.ExecutablePath;
                    if (string.IsNullOrEmpty(executablePath))
                    {
                        Console.WriteLine("Error: Application.ExecutablePath is null or empty. Cannot create autostart shortcut.");
                        return;
                    }
                    // The GUID is wrapped in quotes after the --profile-guid switch, so the
                    // launched process receives it as a single argument.
                    string arguments = $"--profile-guid \"{profile.InstanceGuid}\"";

                    // COM objects require STA threading
                    PInvoke.CoInitializeEx(null, COINIT.COINIT_APARTMENTTHREADED).ThrowOnFailure();

                    IShellLinkW? shellLinkNative = null;

                    // A COM object must be released even if errors occur, so we're wrapping that
                    IPersistFile? persistFileForShortcut = null;
                    // CoInitializeEx has already succeeded at this point, so this try starts right
                    // after it and its finally block always runs CoUninitialize to balance that
                    // call.
                    try
                    {
                        // IShellLink: CLSID_ShellLink
                        // CoCreateInstance directly gives an IUnknown, so we might need to QI it.
                        Guid CLSID_ShellLink_Guid = new Guid("00021401-0000-0000-C000-000000000046"); // Hardcoded GUID value
                        // A failing HRESULT throws here and is handled by the inner catch below,
                        // which shows its own message box.
                        PInvoke.CoCreateInstance(CLSID_ShellLink_Guid, null, CLSCTX.CLSCTX_INPROC_SERVER, typeof(IShellLinkW).GUID, out object unkObjShellLink).ThrowOnFailure();

                        // The 'out object shellLinkObj' should already be an RCW wrapping the native CLSID_ShellLink object.
                        // We expect it to be castable to IShellLinkW.
                        // If CoCreateInstance returns an IShellLinkW directly, this direct cast will work for RCW objects.
                        shellLinkNative = unkObjShellLink as IShellLinkW;

                        // On a failed cast the raw object is released here because the finally
                        // block only releases shellLinkNative, which is null; returning from
                        // inside the try still runs that finally, so CoUninitialize is called.
                        if (shellLinkNative == null)
                        {
                            Console.WriteLine("Error: Failed to create IShellLinkW instance or cast it from CoCreateInstance.");
                            if (unkObjShellLink != null && Marshal.IsComObject(unkObjShellLink)) // Defensive check
                                Marshal.ReleaseComObject(unkObjShellLink);
                            return;
                        }
                        shellLinkNative.SetPath(executablePath); // Uses extension method for a now strongly-typed shellLink.
                        shellLinkNative.SetArguments(arguments);     // Uses extension method
                        // GetDirectoryName gives null or empty for a root path, so the working
                        // directory is set only when the executable has a parent folder.
                        if (!string.IsNullOrEmpty(Path.GetDirectoryName(executablePath)))
                        {
                            shellLinkNative.SetWorkingDirectory(Path.GetDirectoryName(executablePath)); // Uses extension method
                        }
                        shellLinkNative.SetDescription($"Avvia SoldeVo Printer Profile: {profile.ProfileName}"); // Uses extension method

                        // For IPersistFile, we still need to cast the RCW shellLink object.
                        // Now shellLink itself is RCW, so (IPersistFile)shellLink should work.
                        persistFileForShortcut = (IPersistFile)shellLinkNative;
                        // The cast above queries the same COM object for its file-persistence
                        // interface, and Save writes the .lnk file to the profile path.
                        persistFileForShortcut.Save(profileShortcutPath, true); // Uses extension method

                        Console.WriteLine($"Autostart shortcut created for profile '{profile.ProfileName}' at '{profileShortcutPath}'.");
                    }
                    catch (Exception comEx)
                    {
                        // Errors from the shell object are reported here and not rethrown, so the
                        // outer catch does not show a second message box for them.
                        Console.WriteLine($"Inner exception creating shortcut: {comEx.Message}");
                        System.Windows.Forms.MessageBox.Show($"Errore interno durante la creazione del collegamento per '{profile.ProfileName}':\n{comEx.Message}",
                            "Errore Creazione Collegamento", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }
                    finally
                    {
                        // The COM objects are released before CoUninitialize so that none outlives
                        // the apartment initialization made above.
                        // The file-persistence cast returns the same wrapper as the link, which is
                        // released once, below.
                        if (persistFileForShortcut != null && !ReferenceEquals(persistFileForShortcut, shellLinkNative)) Marshal.ReleaseComObject(persistFileForShortcut);
                        if (shellLinkNative != null) Marshal.ReleaseComObject(shellLinkNative); // Ensure release
                        PInvoke.CoUninitialize();
                    }
                }
                else // uninstalling/disabling
                {
                    // Disabling never touches COM: it deletes the profile's shortcut if present
                    // and otherwise only writes to the console.
                    if (File.Exists(profileShortcutPath))
                    {
                        File.Delete(profileShortcutPath);
                        Console.WriteLine($"Autostart shortcut removed for profile '{profile.ProfileName}' from '{profileShortcutPath}'.");
                    }
                    else
                    {
                        Console.WriteLine($"Autostart shortcut for profile '{profile.ProfileName}' not found at '{profileShortcutPath}'. No action taken.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the shell-object block end up here, such as CoInitializeEx
                // returning a failure or File.Delete failing.
                Console.WriteLine($"Error managing autostart for profile '{profile.ProfileName}': {ex.Message}");
                System.Windows.Forms.MessageBox.Show($"Errore durante la gestione dell'avvio automatico per '{profile.ProfileName}':\n{ex.Message}",
                    "Errore Avvio Automatico", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Unlike the profile version, this throws on every COM failure instead of reporting it,
        /// leaving SetAutoStart to catch the error and show it. Arguments, working directory and
        /// description are set only when non-empty.
        /// </summary>
        private static unsafe void CreateShortcut(string shortcutPath, string targetPath, string? arguments, string description)
        {
            // COM objects require STA threading
            PInvoke.CoInitializeEx(null, COINIT.COINIT_APARTMENTTHREADED).ThrowOnFailure();

            IShellLinkW? shellLinkNative = null;
            // A COM object must be released even if errors occur, so we're wrapping that
            IPersistFile? persistFileForShortcut = null;

            try
            {
                // IShellLink: CLSID_ShellLink
                // CoCreateInstance directly gives an IUnknown, so we might need to QI it.
                Guid CLSID_ShellLink_Guid = new Guid("00021401-0000-0000-C000-000000000046"); // Hardcoded GUID value
                PInvoke.CoCreateInstance(CLSID_ShellLink_Guid, null, CLSCTX.CLSCTX_INPROC_SERVER, typeof(IShellLinkW).GUID, out object unkObjShellLink).ThrowOnFailure();

                // The 'out object shellLinkObj' should already be an RCW wrapping the native CLSID_ShellLink object.
                // We expect it to be castable to IShellLinkW.
                shellLinkNative = unkObjShellLink as IShellLinkW;

                // The finally block sees shellLinkNative as null in this case and would not
                // release anything, so the raw object must be released here.
                if (shellLinkNative == null)
                {
                    // If it somehow fails, release before throwing
                    if (unkObjShellLink != null && Marshal.IsComObject(unkObjShellLink))
                        Marshal.ReleaseComObject(unkObjShellLink);

                    throw new InvalidOperationException("Failed to create IShellLinkW instance.");
                }

                shellLinkNative.SetPath(targetPath); // Uses extension method for a now strongly-typed shellLink.
                if (!String.IsNullOrEmpty(arguments))
                {
                    shellLinkNative.SetArguments(arguments); // Uses extension method
                }
                // This is skipped when GetDirectoryName returns null or empty, which leaves the
                // link's working directory unset.
                if (!String.IsNullOrEmpty(Path.GetDirectoryName(targetPath)))
                {
                    shellLinkNative.SetWorkingDirectory(Path.GetDirectoryName(targetPath)); // Uses extension method
                }
                if (!String.IsNullOrEmpty(description))
                {
                    shellLinkNative.SetDescription(description); // Uses extension method
                }

                // For IPersistFile, we still need to cast the RCW shellLink object.
                // Now shellLink itself is RCW, so (IPersistFile)shellLink should work.
                persistFileForShortcut = (IPersistFile)shellLinkNative;
                persistFileForShortcut.Save(shortcutPath, true); // Uses extension method
            }
            finally
            {
                // RCW objects (shellLinkNative, persistFileForShortcut)
                // will be released by the GC, but explicit release is better.
                // The file-persistence cast returns the same wrapper as the link, which is released
                // once, below.
                if (persistFileForShortcut != null && !ReferenceEquals(persistFileForShortcut, shellLinkNative)) Marshal.ReleaseComObject(persistFileForShortcut);
                if (shellLinkNative != null) Marshal.ReleaseComObject(shellLinkNative); // Ensure release
                // This runs even when an exception propagates, balancing the successful
                // CoInitializeEx at the top of the method.
                PInvoke.CoUninitialize();
            }
        }
    }
}
