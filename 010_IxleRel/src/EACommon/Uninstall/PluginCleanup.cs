using System;
using System.IO;
using System.Linq;
using EACommon.Utils;
using log4net;

namespace EACommon.Uninstall
{
    /// <summary>
    /// Removes install leftovers and keeps the marker file that flags an interrupted plugin install
    /// or update.
    /// </summary>
    public class PluginCleanup
    {
        private static readonly ILog log = LogManager.GetLogger("PluginCleanup");

        /// <summary>
        /// Attempts to clean the specified plugin directory from common leftover plugin files
        /// </summary>
        /// <param name="dirName">Plugin directory</param>
        /// <param name="switchToSolsalix">If true it indicates that MEM migration to SOLSALIX workload is in progress and applications/extensions should not be uninstalled</param>
        internal static void UninstallPlugins(string dirName, bool switchToSolsalix = false)
        {
            // A null or empty path returns early, so Path.Combine and GetFiles never run against
            // the current directory.
            if (string.IsNullOrEmpty(dirName))
            {
                log.Debug("UninstallPlugins: dirName is empty");
                return;
            }

            try
            {
                var programDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var directory = new DirectoryInfo(dirName);

                log.Debug($"In UninstallPlugins. Program Data folder:{programDataDirectory}");
                
                // Only the last segment of dirName is used, e.g. a dirName ending in "Foo" maps to
                // the "Foo" folder under the common application data folder.
                var programDataDirPath = Path.Combine(programDataDirectory, directory.Name);
                var data360ProgramDataDirectory = new DirectoryInfo(programDataDirPath);
                
                // This folder is kept during the switch to the SOLSALIX workload.
                if (data360ProgramDataDirectory.Exists && !switchToSolsalix)
                {
                    log.Debug($"Cleaning up: {programDataDirPath}");
                    try
                    {
                        data360ProgramDataDirectory.RecursiveDelete(false);
                        log.Debug($"Finished cleaning up: {programDataDirPath}");
                    }
                    catch (Exception e)
                    {
                        log.Error($"Error cleaning up ${programDataDirPath}. Error: {e}");
                    }
                }


                var pluginDirPath = Path.Combine(dirName, "Plugins");
                var docDirPath = Path.Combine(dirName, "Doc");
                var dataDirPath = Path.Combine(dirName, "Data");
                var logDirPath = Path.Combine(dirName, "Logs");

                var knownExtensions = new[] { ".old", ".txt" };

                // Scans the whole tree, so .old and .txt files are removed at any depth, including
                // marker files; the match is case-sensitive, so ".TXT" is left.
                var fileCleanup = Directory.GetFiles(dirName, "*.*", SearchOption.AllDirectories)
                    .Where(s => knownExtensions.Contains(Path.GetExtension(s)));

                if (fileCleanup != null && fileCleanup.Any())
                {
                    fileCleanup.ToList().ForEach(f =>
                    {
                        try
                        {
                            var fileToDelete = new FileInfo(f);
                            // Re-checked because a file can vanish between the scan and the
                            // delete.
                            if (fileToDelete.Exists)
                            {
                                log.Info($"In UninstallPlugins - Deleting file by extension: {fileToDelete}");
                                fileToDelete.Delete();
                                log.Info($"In UninstallPlugins - successfully deleted file by extension: {fileToDelete}");
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error($"Error deleting single file: {f}. Error: {e}");
                        }
                    });

                }


                var pluginsDirectory = new DirectoryInfo(pluginDirPath);
                var dataDirectory = new DirectoryInfo(dataDirPath);
                var logDirectory = new DirectoryInfo(logDirPath);
                var docDirectory = new DirectoryInfo(docDirPath);

                // Each folder has its own try, so a failure in one does not stop the others.
                if (pluginsDirectory.Exists)
                {
                    try
                    {
                        log.Info($"Clean up of {pluginDirPath} folder's content in UninstallPlugins");
                        pluginsDirectory.RecursiveDelete(false);
                    }
                    catch (Exception e)
                    {
                        log.Error($"Error deleting plugins folder: {pluginsDirectory}, error: {e}");
                    }
                }

                if (dataDirectory.Exists)
                {
                    try
                    {
                        log.Info($"Clean up of {dataDirPath} folder's content in UninstallPlugins");
                        dataDirectory.RecursiveDelete(false);
                    }
                    catch (Exception e)
                    {
                        log.Error($"Error deleting the Data folder: {dataDirectory}, error: {e}");
                    }
                }

                if (logDirectory.Exists)
                {
                    try
                    {
                        log.Info($"Clean up of {logDirPath} folder's content in UninstallPlugins");
                        logDirectory.RecursiveDelete(false);
                    }
                    catch (Exception e)
                    {
                        log.Error($"Error deleting the Logs folder: {logDirectory}, error: {e}");
                    }
                }

                if (docDirectory.Exists)
                {
                    try
                    {
                        log.Info($"Clean up of {docDirPath} folder's content in UninstallPlugins");
                        docDirectory.RecursiveDelete(false);
                    }
                    catch (Exception e)
                    {
                        log.Error($"Error deleting the Doc folder: {docDirectory}, error: {e}");
                    }
                }

                //Finally remove the parent directory here:
                var directoryToDelete = new DirectoryInfo(dirName);
                // Forced delete of the root is skipped during the SOLSALIX switch, leaving the
                // root folder and its remaining contents.
                if (directoryToDelete.Exists && !switchToSolsalix)
                {
                    try
                    {
                        log.Debug($"Deleting the content of the main install dir in the Program Files location: {dirName}");
                        //This will force deletion of the directory (otherwise if there are ANY leftover plugins this deletion will fail!)
                        directoryToDelete.RecursiveDelete(true);
                        log.Debug($"Successfully deleted the parent folder recursively in Program Files location: {dirName}");
                    }
                    catch (Exception e)
                    {
                        //This is NOT critical - we just don't want to delete content of the root folder in Program Files due to tamper protection so we want to prevent failure here.
                        log.Error($"Error deleting content of: {dirName}, error: {e}");
                    }

                }
            }
            catch (Exception e)
            {
                log.Error("error removing plugin folder!", e);
            }
        }

        /// <summary>
        /// Checks if the specified plugin directory contains installation marker indicating that the task was interrupted
        /// </summary>
        /// <param name="pluginDirectory">Plugin directory to check</param>
        /// <param name="pluginName">Plugin name (used for debug logging only)</param>
        internal static void CleanupInterruptedPluginInstallOrUpdate(string pluginDirectory, string pluginName)
        {
            try
            {
                // The marker name must match the file CreatePluginInstallMarker writes into this
                // folder.
                if (File.Exists($@"{pluginDirectory}\~plugin install or update in progress.txt"))
                {
                    log.Warn($"CleanupInterruptedPluginInstallOrUpdate =>: Prior execution of '{pluginName}' plugin install or update was interrupted and plugin may be in corrupted state.");
                    // The whole plugin folder, marker included, is removed so the next install
                    // starts from nothing.
                    var di = new DirectoryInfo(pluginDirectory);

                    //Recursive delete of the plugin folder
                    di.RecursiveDelete(true);
                }
            }
            catch (Exception e)
            {
                log.Error($"Error attempting to RecursiveDelete: " + pluginDirectory, e);
            }
        }

        /// <summary>
        /// Creates a file marker so if the plugin install or update got interrupted we can recognize it and cleanup the plugin directory
        /// </summary>
        /// <param name="pluginInstallMarker">File location of the plugin install marker</param>
        internal static void CreatePluginInstallMarker(string pluginInstallMarker)
        {
            // Failures are only logged; with no marker, an interruption will not be detected
            // later.
            try
            {
                var di = Path.GetDirectoryName(pluginInstallMarker);
                // Creates the parent folder first, because WriteAllText fails when the folder is
                // missing.
                if (!Directory.Exists(di))
                {
                    Directory.CreateDirectory(di);
                }
                File.WriteAllText(pluginInstallMarker, @"If this file exists it means that plugin install or update was interrupted");
                if (File.Exists(pluginInstallMarker))
                {
                    log.Info($"Created plugin install marker @ {pluginInstallMarker}");
                }
            }
            catch (Exception e)
            {
                log.Error($"Error attempting to write to: {pluginInstallMarker}", e);
            }
        }

        /// <summary>
        /// File marker cleanup
        /// </summary>
        /// <param name="pluginInstallMarker">File location of the plugin install marker</param>
        internal static void RemovePluginInstallMarker(string pluginInstallMarker)
        {
            // A missing marker is not an error; this call can be made more than once.
            try
            {
                //Delete install or update process occured successfully
                if (File.Exists(pluginInstallMarker))
                {
                    File.Delete(pluginInstallMarker);
                    log.Info($"Deleted plugin install marker @ {pluginInstallMarker}");
                }
            }
            catch (Exception e)
            {
                log.Error($"Error attempting to delete: {pluginInstallMarker}", e);
            }
        }
    }
}
