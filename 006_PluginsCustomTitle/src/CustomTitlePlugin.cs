/*
 * Sets up the title retriever's settings and rules file when the plugin is built. The constructor
 * applies the enabled setting to the jump-list retriever and keeps it in step with later settings
 * changes. It then writes the default rules to the retriever's local path if no file is there, and
 * finally migrates any rules file from the data directory. Dispose ends the settings subscription
 * and disposes the title retriever.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using System;
using System.IO;


namespace Plugins.CustomTitle;


[Plugin]
public class CustomTitlePlugin : IDisposable {

    private readonly CustomTitleRetreiver titleRetriever;
    private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
    /// <summary>
    /// Handle returned by SafeSubscribe, disposed in Dispose to end the subscription.
    /// </summary>
    private readonly IDisposable appSettingsListener;


    public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever,
                             CustomTitleRetreiver customTitleRetreiver) {


        // Assigned before the first Reconfigure call below, which calls SetIsEnabled on this
        // field.
        this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;

        IGlobalAppSettingsSnapshot snapshot = appSettings.GetSnapshot();

        {

            // Applies the current snapshot directly before subscribing to later changes.
            Reconfigure(snapshot);

            appSettingsListener = appSettings.SafeSubscribe(Reconfigure);

            titleRetriever = customTitleRetreiver;

            // Write default rules file.

            WriteDefaultRulesFile(titleRetriever.GetLocalRulesFilePath());

            // Move rules file from the data directory.

            MoveRulesFile(Path.Combine(snapshot.DataDir(), ResourceText.LookupString(35034)), titleRetriever.GetLocalRulesFilePath());
        }

    }



    private void Reconfigure(IGlobalAppSettingsSnapshot appSettings) {
        // A missing or null setting counts as disabled.
        bool isEnabled = appSettings.Get<bool?>(ResourceText.LookupString(35108)) ?? false;

        {

            jumpListRecentFileRetriever.SetIsEnabled(isEnabled);
        }

    }


    /// <summary>
    /// A source holding only the defaults is deleted. A custom source replaces the target only when
    /// the target is missing or still holds the defaults, so a customized target is never
    /// overwritten and the source then stays where it is. Because WriteDefaultRulesFile runs first,
    /// the target usually exists with default content.
    /// </summary>
    private void MoveRulesFile(string sourceFilePath, string targetFilePath) {
        try {
            if (File.Exists(sourceFilePath)) {
                if (File.ReadAllText(sourceFilePath) == Resource.DefaultRules) File.Delete(sourceFilePath);
                else {
                    if (File.Exists(targetFilePath)) {
                        if (File.ReadAllText(targetFilePath) == Resource.DefaultRules) {
                            File.Delete(targetFilePath);
                            File.Move(sourceFilePath, targetFilePath);
                        }
                    }
                    else {
                        // File.Move fails if the target folder does not exist.
                        EnsureDirectory(targetFilePath);
                        File.Move(sourceFilePath, targetFilePath);
                    }
                }


            }



        }
        catch (Exception ex) {
            // Any I/O failure is logged and swallowed so plugin construction carries on.
            ApplicationLog.WriteError(ex);

        }
    }


    private void WriteDefaultRulesFile(string sourceFilePath) {
        try {
            // Writes only when no file exists, so an edited rules file is kept.
            if (!File.Exists(sourceFilePath)) {
                EnsureDirectory(sourceFilePath);

                File.WriteAllText(sourceFilePath, Resource.DefaultRules);


                ApplicationLog.WriteInfo(ResourceText.LookupString(35294), sourceFilePath);
            }



        }
        catch (Exception ex) {
            ApplicationLog.WriteError(ex);
        }
    }



    private static void EnsureDirectory(string file) {
        // Null for a root path, in which case there is no folder to create.
        string? directory = Path.GetDirectoryName(file);
        if (directory == null) return;

        if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
    }


    public void Dispose() {
        appSettingsListener.Dispose();

        titleRetriever.Dispose();
    }
}
