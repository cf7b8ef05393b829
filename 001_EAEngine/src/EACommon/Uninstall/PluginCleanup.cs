/*
 * Removes a plugin's install folders and its ProgramData folder during uninstall, and manages a
 * marker file that flags an unfinished plugin install or update. Folder removal goes through the
 * RecursiveDelete extension, which deletes children first and logs items it cannot remove instead
 * of throwing. The three marker methods share one file. A marker written by
 * CreatePluginInstallMarker and never passed to RemovePluginInstallMarker makes
 * CleanupInterruptedPluginInstallOrUpdate empty the plugin directory on a later call. Each method
 * catches and logs its own exceptions through the shared log4net logger, so none of them throws to
 * its caller.
 */
using System;
using System.IO;
using System.Linq;
using EACommon.Utils;
using log4net;

namespace EACommon.Uninstall
{
    public class PluginCleanup
    {
        /// <summary>
        /// Removes one plugin's folders; dirName is the plugin's install folder. Every step catches
        /// and logs its own failure, so one undeletable folder never stops the rest. When
        /// switchToSolsalix is true, the ProgramData data and the install folder's remaining
        /// content are kept, while Plugins, Data, Logs and Doc are still removed.
        /// </summary>
        internal static void UninstallPlugins(string dirName, bool switchToSolsalix = false)
        {
            // Null or empty input ends the call with only a debug log, before any path is looked
            // up or touched.
            if (string.IsNullOrEmpty(dirName))
            {
                log.Debug($"{nameof(UninstallPlugins)}: dirName is empty");
                return;
            }

            try
            {
                // Plugin data that was created/set by EA lives in the ProgramData directory.
                string commonAppDataPath = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);

                DirectoryInfo plugin = new DirectoryInfo(dirName);

                log.Debug($"In UninstallPlugins. Program Data folder:{commonAppDataPath}");

                // Only the last segment of dirName is used: for dirName C:\Apps\Foo, plugin.Name
                // is Foo and the folder checked is <CommonApplicationData>\Foo, so two plugins
                // whose install folders share a final name also share this folder.
                string commonAppDataPluginSubFolder = Path.Combine(commonAppDataPath, plugin.Name);

                DirectoryInfo commAppPluginDirectory = new DirectoryInfo(commonAppDataPluginSubFolder);

                // do not delete EA plugin data when switching to SOLSALIX
                if (commAppPluginDirectory.Exists && !switchToSolsalix)
                {
                    log.Debug($"Cleaning up: {commonAppDataPluginSubFolder}");
                    try
                    {
                        // Called without keepParent, so the ProgramData subfolder itself is
                        // removed along with its contents.
                        commAppPluginDirectory.RecursiveDelete();

                        log.Debug($"Finished cleaning up: {commonAppDataPluginSubFolder}");
                    }
                    catch (Exception ex)
                    {
                        log.Error($"Error cleaning up ${commonAppDataPluginSubFolder}. Error: {ex.ToString()}");
                    }
                }

                // These four subfolders are removed one by one even when switchToSolsalix is true,
                // which is why they are handled apart from the final emptying of dirName.
                string pluginsFolder = Path.Combine(dirName, "Plugins");
                string docFolder = Path.Combine(dirName, "Doc");
                string dataFolder = Path.Combine(dirName, "Data");
                string logFolder = Path.Combine(dirName, "Logs");

                #region Delete all old bak files

                var knownExtensions = new[] { "old", "txt"};
                // AllDirectories walks the whole install tree; if dirName does not exist or a
                // folder in it cannot be listed, GetFiles throws. The outer catch then ends the
                // method, skipping the subfolder steps and the final emptying, while the
                // ProgramData step above has already run.
                var mBakFiles = Directory.GetFiles(dirName, "*.*", SearchOption.AllDirectories)
                    .Where(s => knownExtensions.Contains(Path.GetExtension(s)));

                if (mBakFiles != null && mBakFiles.Any())
                {
                    mBakFiles.ToList().ForEach(f =>
                    {
                        try
                        {
                            FileInfo file = new FileInfo(f);
                            if (file.Exists)
                            {
                                log.Info($"In {nameof(UninstallPlugins)} - Deleting file by extension: " + file.ToString());
                                file.Delete();
                                log.Info($"In {nameof(UninstallPlugins)} - successfully deleted file by extension: " + file.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error deleting single file: " + f.ToString() + ". Error: " + ex.ToString());
                        }
                    });
                }

                #endregion

                #region Content Cleanup

                #region Clean up @Plugins
                DirectoryInfo p = new DirectoryInfo(pluginsFolder);
                DirectoryInfo d = new DirectoryInfo(dataFolder);
                DirectoryInfo l = new DirectoryInfo(logFolder);
                DirectoryInfo doc = new DirectoryInfo(docFolder);

                // Each subfolder has its own Exists check and try/catch, so a failure here is
                // logged and the Data, Logs and Doc steps still run.
                if (p.Exists)
                {
                    try
                    {
                        log.InfoFormat($"Clean up of {{0}} folder's content in {nameof(UninstallPlugins)}", pluginsFolder);
                        // With the default keepParent of false the Plugins folder itself is
                        // deleted, not just emptied; items it cannot remove are logged inside
                        // RecursiveDelete and skipped.
                        p.RecursiveDelete();
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error deleting plugins folder: " + p.ToString() + ", error: " + ex.ToString());
                    }
                }

                #endregion
                #region Clean up @Data

                if (d.Exists)
                {
                    try
                    {
                        log.InfoFormat($"Clean up of {{0}} folder's content in {nameof(UninstallPlugins)}", dataFolder);
                        d.RecursiveDelete();
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error deleting the Data folder: " + d.ToString() + ", error: " + ex.ToString());
                    }
                }

                #endregion
                #region Clean up @Logs

                if (l.Exists)
                {
                    try
                    {
                        log.InfoFormat($"Clean up of {{0}} folder's content in {nameof(UninstallPlugins)}", logFolder);
                        l.RecursiveDelete();
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error deleting the Logs folder: " + l.ToString() + ", error: " + ex.ToString());
                    }
                }

                #endregion
                #region Clean up @Doc

                if (doc.Exists)
                {
                    try
                    {
                        log.InfoFormat($"Clean up of {{0}} folder's content in {nameof(UninstallPlugins)}", docFolder);
                        doc.RecursiveDelete();
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error deleting the Doc folder: " + doc.ToString() + ", error: " + ex.ToString());
                    }

                }
                #endregion

                #endregion

                var pluginDir = new DirectoryInfo(dirName);
                if (pluginDir.Exists && !switchToSolsalix)
                {
                    try
                    {
                        // remove contents of installation directory along with Plugins, Data, Doc and Log subdirectories
                        // if there is error for some plugin then continue with other folders/file deletion for that plugin
                        log.Debug($"Deleting the content of the main install dir in the Program Files location: {dirName}");
                        // keepParent true empties dirName but leaves the folder itself in place.
                        // Because RecursiveDelete logs and skips each item it cannot delete, this
                        // catch is reached only when listing dirName's own entries fails.
                        pluginDir.RecursiveDelete(true);
                        log.Debug($"Successfully deleted the parent folder recursively in Program Files location: {dirName}");
                    }
                    catch (Exception ex)
                    {
                        log.Error($"Error deleting content of: {dirName}, error: {ex.ToString()}");
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the per-step handlers, such as the GetFiles enumeration
                // or an invalid dirName, so the caller never sees an exception.
                log.Error("error removing plugin folder!", e);
            }
        }

        /// <summary>
        /// Empties pluginDirectory but keeps the directory itself, and only when the marker file is
        /// found in it; a directory without the marker, or one that does not exist, is left
        /// untouched. pluginName appears only in the warning text.
        /// </summary>
        internal static void CleanupInterruptedPluginInstallOrUpdate(string pluginDirectory, string pluginName)
        {
            try
            {
                // The marker path is built by concatenating a backslash and a fixed file name, so
                // CreatePluginInstallMarker must be given this same full path for this check to
                // find the file.
                var pluginInstallMarker = pluginDirectory + @"\~plugin install or update in progress.txt";
                if (File.Exists(pluginInstallMarker))
                {
                    log.Warn($"{nameof(CleanupInterruptedPluginInstallOrUpdate)} =>: Prior execution of '{pluginName}' plugin install or update was interrupted and plugin may be in corrupted state.");
                    var pluginDirectoryInfo = new DirectoryInfo(pluginDirectory);
                    pluginDirectoryInfo.RecursiveDelete(true);
                    // no need to remove the marker as whole directory would be cleared out if it was marked as being corrupted
                }
            }
            catch (Exception e)
            {
                log.Error($"Error attempting to {nameof(DirectoryInfoExtensions.RecursiveDelete)}: " + (pluginDirectory), e);
            }
        }

        /// <summary>
        /// Takes the full marker file path, creates its parent directory when needed, and writes a
        /// fixed text, replacing any marker that is already there.
        /// </summary>
        internal static void CreatePluginInstallMarker(string pluginInstallMarker)
        {
            try
            {
                var parentDirectory = Path.GetDirectoryName(pluginInstallMarker);
                if (!Directory.Exists(parentDirectory))
                {
                    Directory.CreateDirectory(parentDirectory);
                }

                // WriteAllText creates or overwrites the file. A failed write throws into the
                // catch below, so the Exists check afterwards only decides whether the success
                // message is logged.
                File.WriteAllText(pluginInstallMarker, "If this file exists it means that plugin install or update was interrupted");
                if (File.Exists(pluginInstallMarker))
                {
                    log.Info($"Created plugin install marker @ {pluginInstallMarker}");
                }
            }
            catch (Exception e)
            {
                log.Error($"Error attempting to write to: " + (pluginInstallMarker), e);
            }
        }

        /// <summary>
        /// A missing marker is a no-op rather than an error, so this can run after every install or
        /// update whether or not a marker was written.
        /// </summary>
        internal static void RemovePluginInstallMarker(string pluginInstallMarker)
        {
            try
            {
                if (File.Exists(pluginInstallMarker))
                {
                    File.Delete(pluginInstallMarker);
                    log.Info($"Deleted plugin install marker @ {pluginInstallMarker}");
                }
            }
            catch (Exception e)
            {
                log.Error($"Error attempting to delete: " + (pluginInstallMarker), e);
            }
        }

        #region private fields
        /// <summary>
        /// Shared by all four static methods and named after the class.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(nameof(PluginCleanup));
        #endregion
    }
}
