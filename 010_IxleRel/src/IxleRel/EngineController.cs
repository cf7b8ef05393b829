using System;
using System.Collections.Generic;
using System.Reflection;
using EAControllerDomain;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.IO;
using log4net;
using EACommon.Utils;
using EACommon.Security;
using System.Linq;
using IxleRel.Utils;
using EACmd.Utils;
using System.Diagnostics;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Messaging;

namespace IxleRel
{
    /// <summary>
    /// Class the host uses to talk to the engine.
    /// </summary>
    /// <remarks>
    /// This class only exists because MarshalByRef objects can't be remoted by default.
    /// </remarks>
    class EngineController : MarshalByRefObject, IEAHost, IEAHostUpdateServiceAndEngine, IEAEngineHandlesResume, IServiceControl, 
                             IEAHostUpdateServiceAndEngineV2, IEAHostCatalogInfo
    {
        private static readonly ILog log = LogManager.GetLogger(nameof(EngineController));
        /// <summary>
        /// Cached engine proxy. It is null until the Engine property or LoadEngine creates it, and
        /// Shutdown sets it back to null. LoadEngine and IsEngineLoaded access it under lock(this).
        /// MoveEngine, EnableServiceMonitor and Resume read the field directly, so they never cause
        /// an engine to load.
        /// </summary>
        private IEAEngineControllerV8 engine;
        /// <summary>
        /// Optional stop handler given to the constructor. When it is null, StopService does
        /// nothing, so the restart paths armed by RequestHostRestart are then the only effect of a
        /// restart request.
        /// </summary>
        private readonly ISupportInternalStop _internalStop;
        /// <summary>
        /// Stays null if constructing the NamedSignal throws, because the constructor only logs
        /// that exception.
        /// </summary>
        private readonly ISignalProcesses _globalUpgradingSignal;

        /// <summary>
        /// The MBCut32 File name
        /// </summary>
        private const string MBCut32FileName = "mbcut32.dll";

        /// <summary>
        /// The MBCut File Name
        /// </summary>
        private const string MBCutFileName = "mbcut.dll";

        /// <summary>
        /// The CatalogFile Name
        /// </summary>
        private const string CatalogFileName = "EAService.cat";

        /// <summary>
        /// The signal name other applications (such as the cloud agent) can check to determine if the service is in the middle of an upgrade.
        /// </summary>
        private const string ServiceUpgradingSignalName = @"Global\MBEndpointAgent_Upgrading";

        /// <summary>
        /// Takes the service name from the installer's display name, fixes every folder path from
        /// the entry assembly's location, and makes the root folder the process's current
        /// directory. A failure to create the upgrading signal is logged and does not stop
        /// construction.
        /// </summary>
        public EngineController(ISupportInternalStop internalStop=null)
        {
            // The installer object is disposed at once; only its DisplayName is kept.
            using (ProjectInstaller installerControl = new ProjectInstaller())
            {
                Name = installerControl.DisplayName;
            }

            // Uses the entry assembly, meaning the host executable. MoveService and
            // VerifyCriticalAssemblySigning instead use the executing assembly's folder.
            RootFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            //set this to our service root, bc there may be dlls that the engine looks for that are not in our folder
            Directory.SetCurrentDirectory(RootFolder);

            DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Draberia Endpoint Agent");

            this.CatalogFilePath = Path.Combine(this.RootFolder, CatalogFileName);

            engine = null;
            _internalStop = internalStop;

            try
            {
                // Reset at startup, so any process that checks the named signal sees the cleared
                // state while this service runs normally.
                _globalUpgradingSignal = new NamedSignal(ServiceUpgradingSignalName);
                _globalUpgradingSignal.Reset();
            }
            catch(Exception e)
            {
                log.Error("Unable to create upgrading signal", e);
            }
        }

        /// <summary>
        /// Moves an existing folder to a sibling path. The new name is the original path plus the
        /// year, month, day, hour and second, unpadded and joined by underscores, followed by _old.
        /// It is used when RecursiveDelete leaves files behind, so the original path is free to be
        /// created again. It does nothing if the folder does not exist; MoveTo throws if the target
        /// name is already taken.
        /// </summary>
        private void RenameFolderToOld(string folderPath)
        {
            if (Directory.Exists(folderPath))
            {
                DateTime now = DateTime.Now;
                String newname = String.Format("{0}_{1}_{2}_{3}_{4}_{5}_old", folderPath, now.Year, now.Month, now.Day, now.Hour, now.Second);
                log.Debug($"Renaming folder {folderPath} to {newname}");
                DirectoryInfo dir = new DirectoryInfo(folderPath);
                dir.MoveTo(newname);
                log.Debug($"Renaming folder {folderPath} to {newname} completed.");
            }            
        }

        // True if the engine is a protected service.
        public bool IsProtectedService
        {
            // Reads through the Engine property, so asking this loads the engine if none is loaded
            // yet.
            get
            {
                return this.Engine.IsProtectedService;
            }
        }

        /// <summary>
        /// Under .NET Remoting, returning null gives this object an infinite lease, so the
        /// reference passed to the engine in InitializeAsync stays usable.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // We never want the lease to time out and our remote controller
            // to end up being disposable.
            return null;
        }

        public string Name
        {
            get;
            private set;
        }

        public string RootFolder
        {
            get;
            private set;
        }

        public string DataFolder
        {
            get;
            private set;
        }

        /// <summary>
        /// Lazy accessor. The null check here is outside the lock, but LoadEngine checks again
        /// inside lock(this), so concurrent first reads create a single proxy.
        /// </summary>
        internal IEAEngineControllerV8 Engine
        {
            get
            {
                if (this.engine == null)
                {
                    this.LoadEngine();
                }
                return this.engine;
            }
        }

        /// <summary>
        /// Version of the host executable. MoveService uses it to tag files that it renames aside.
        /// </summary>
        public Version HostVersion
        {
            get
            {
                return Assembly.GetEntryAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// Reads the field under the same lock that LoadEngine uses. The result can change right
        /// after it is returned.
        /// </summary>
        public bool IsEngineLoaded
        {
            get
            {
                bool res = false;
                lock (this)
                {
                    res = (this.engine != null);
                }
                return res;
            }
        }

        /// <summary>
        /// Creates the proxy once under lock(this). If CreateProxy reports failresume, the proxy is
        /// destroyed, PutEngineBack restores the engine folder from the unloaded backup, and a
        /// second proxy is created. The second proxy is kept whatever its failresume value.
        /// </summary>
        private void LoadEngine()
        {
            lock (this)
            {
                if (this.engine == null)
                {
                    bool failresume;
                    this.engine = EngineDomainProxy.CreateProxy(out failresume);
                    if (failresume)
                    {
                        EngineDomainProxy.DestroyProxy();
                        this.PutEngineBack();
                        this.engine = EngineDomainProxy.CreateProxy(out failresume);
                    }
                }
            }
        }

        /// <summary>
        /// Drops the engine reference, logs any OS threads still running for diagnostics, and then
        /// destroys the proxy. Failures while reading thread information are only logged. After
        /// this, the next read of Engine loads a fresh engine.
        /// </summary>
        public void Shutdown()
        {
            log.Info("Shutting down.");
            this.engine = null;
            log.Debug("Checking threads");
            try
            {
                var threads = Process.GetCurrentProcess().Threads;
                if (threads != null && threads.Count > 1)
                {
                    log.Debug($"Running thread:{threads.Count}");
                    foreach (ProcessThread thread in threads)
                    {
                        // Only threads the OS reports as currently executing are logged; waiting
                        // threads are skipped.
                        if (thread.ThreadState == System.Diagnostics.ThreadState.Running)
                        {
                            log.Debug($"Thread: {thread.Id} still running");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug("Could not get thread information", e);
            }
            log.Info("Destroy Proxy");
            EngineDomainProxy.DestroyProxy();
            log.Info("Down.");
        }

        public void RequestStop()
        {
        }

        /// <summary>
        /// Returns at once. The move runs on a LongRunning task whose result is never observed, so
        /// any failure shows up only in the log. A successful move restarts the host. A failed move
        /// restarts it only if MoveService had already begun replacing installed files, which is
        /// what sets stopFirst.
        /// </summary>
        public void UpdateService(String newVersionLocation)
        {
            log.Info("Attempt to reload the service");
            var task = Task.Factory.StartNew(() =>
            {
                bool stopFirst;
                string msg;
                if (this.MoveService(newVersionLocation, out stopFirst, out msg))
                {
                    RequestHostRestart("Updated service version");
                }
                else if (stopFirst)
                {
                    RequestHostRestart(msg);
                }
            }, TaskCreationOptions.LongRunning);
        }

        protected bool MoveService(string newVersionLocation, out bool restartNecessary, out string errorMessage)
        {
            bool filesMoved = false;

            restartNecessary = false;
            errorMessage = String.Empty;

            try
            {
                FileVerifier verifier = new FileVerifier();


                if (!Directory.Exists(newVersionLocation))
                {
                    errorMessage = $"Could not locate new service files {newVersionLocation}";
                    log.Error(errorMessage);
                    return false;
                }

                string newFilePath = Path.Combine(newVersionLocation, "IxleRel.exe");
                // The verifier runs before anything changes. If it throws, the outer catch returns
                // false with errorMessage still empty and no file touched.
                verifier.SOLSALIXVerify(newFilePath);

                FileVersionInfo newFile = FileVersionInfo.GetVersionInfo(newFilePath);
                log.Info($"Attempting to load version {newFile.FileVersion}");

                // This is the folder that gets backed up and overwritten. PutServiceBack restores
                // into RootFolder instead.
                DirectoryInfo currentVersion = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

                //mark old files
                log.Info("Marking old files");
                string unLoadedFolder = Path.Combine(DataFolder, "Cache", "unloaded", "Service");
                string parentFolder = Path.Combine(DataFolder, "Cache", "unloaded");
                if (!Directory.Exists(parentFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(parentFolder);
                    }
                    catch (Exception e)
                    {
                        errorMessage = "Could not create unloaded folder";
                        log.Error(errorMessage, e);
                        return false;
                    }

                }

                // A backup left by an earlier update is cleared first, because CopyTo below does
                // not overwrite existing files. If files survive the delete, the folder is renamed
                // aside so that a fresh one can be created at this path.
                if (Directory.Exists(unLoadedFolder))
                {
                    try
                    {
                        new DirectoryInfo(unLoadedFolder).RecursiveDelete(false);
                        if (Directory.Exists(unLoadedFolder))
                        {
                            //Remaining files still exist
                            RenameFolderToOld(unLoadedFolder);
                        }

                    }
                    catch (Exception e)
                    {
                        errorMessage = $"Could not remove or rename {unLoadedFolder}";
                        log.Error(errorMessage, e);
                        return false;
                    }
                }
                try
                {
                    // A failure here is only logged. The copy that follows then has no target
                    // folder, throws, and returns false.
                    Directory.CreateDirectory(unLoadedFolder);
                }
                catch (Exception e)
                {
                    errorMessage = "Could not create unloaded service folder";
                    log.Error(errorMessage, e);
                }
                try
                {
                    // Copies rather than moves, so the running service keeps its files. A failure
                    // here returns false before any installed file changes, because the rollback
                    // copy would be incomplete.
                    foreach (FileInfo file in currentVersion.GetFiles())
                    {
                        string newFilepath = Path.Combine(unLoadedFolder, file.Name);
                        file.CopyTo(newFilepath);
                    }
                }
                catch (Exception e)
                {
                    errorMessage = "Could not copy files to unloaded folder... Skipping update since we could not rollback";
                    log.Error(errorMessage, e);
                    return false;
                }

                //move new files in.
                log.Info("Moving in new files");
                // Locked files are renamed with the host version in the suffix, e.g.
                // IxleRel.exe.V1.2.3.4.old, so leftovers from different versions do not clash.
                string fileMoveCopyExtension = this.HostVersion == null ? ".old" : $".V{this.HostVersion}.old";
                // Set before the first installed file is touched, so any later failure tells the
                // caller that a restart is needed to recover from a partly applied update.
                restartNecessary = true;
                foreach (FileInfo file in new DirectoryInfo(newVersionLocation).GetFiles())
                {
                    var destFile = Path.Combine(currentVersion.FullName, file.Name);
                    try
                    {
                        if (System.IO.File.Exists(destFile))
                        {
                            try
                            {
                                // A file that is in use may refuse deletion yet still allow
                                // renaming, which is the fallback in the catch.
                                System.IO.File.Delete(destFile);
                                filesMoved = true;
                            }
                            catch (Exception ex)
                            {
                                // Any leftover with the same suffix is deleted first, because
                                // File.Move fails when its target already exists.
                                var oldDestFile = destFile + fileMoveCopyExtension;
                                log.Debug(">> Could not delete file... " + ex.Message);
                                log.Debug("   Attempting to rename to " + oldDestFile);
                                if (System.IO.File.Exists(oldDestFile))
                                {
                                    System.IO.File.Delete(oldDestFile);
                                }
                                try
                                {
                                    System.IO.File.Move(destFile, oldDestFile);
                                    filesMoved = true;
                                    log.Debug("   Renaming file successful: " + destFile);
                                }
                                catch (Exception exi)
                                {
                                    log.Warn("   Renaming failed -- reason: " + exi.Message + ": [" + destFile + " --> " + oldDestFile + "] ");
                                    // Rethrows to the per-file catch, which logs and rethrows
                                    // again to the outer catch. This ends the loop with only some
                                    // files moved.
                                    throw;
                                }
                            }
                        }
                        file.MoveTo(destFile);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error moving " + file.FullName + " to " + destFile + " -- reason:" + ex.Message);
                        throw;
                    }
                }

                log.Info($"All files extracted and staged. Restarting service to apply new version");

                return true;
            }
            catch (Exception ex)
            {
                log.Error($"Error loading new service version", ex);

                // filesMoved becomes true only after an installed file was deleted or renamed. A
                // failure on a file that had no installed counterpart, before any earlier file was
                // replaced, therefore skips the rollback.
                if (filesMoved)
                {
                    this.PutServiceBack();
                }
                return false;
            }
        }

        /// <summary>
        /// Moves every top-level file from the service backup back into RootFolder. An installed
        /// file that cannot be deleted is renamed with a .bad suffix first. Exceptions are not
        /// caught here, so when this runs inside MoveService's catch block they propagate out of
        /// MoveService.
        /// </summary>
        private void PutServiceBack()
        {
            log.Warn("Putting Service back... update failed");
            string unLoadedFolder = Path.Combine(DataFolder, "Cache", "unloaded", "Service");
            string currentFolder = this.RootFolder;
            if (Directory.Exists(unLoadedFolder))
            {
                foreach (FileInfo file in new DirectoryInfo(unLoadedFolder).GetFiles())
                {
                    string destFile = Path.Combine(currentFolder, file.Name);
                    if (System.IO.File.Exists(destFile))
                    {
                        try
                        {
                            System.IO.File.Delete(destFile);
                        }
                        catch (Exception)
                        {
                            System.IO.File.Move(destFile, destFile + ".bad");
                        }
                    }
                    // Moves rather than copies, so the backup folder is emptied as files are
                    // restored.
                    file.MoveTo(destFile);
                }
            }
        }

        #region IEAHostUpdateServiceAndEngine Members

        /// <summary>
        /// Passes a null version, so files renamed aside get the plain .old suffix.
        /// </summary>
        public void UpdateEngine(String newVersionLocation)
        {
            this.UpdateEngine(null, newVersionLocation);
        }

        /// <summary>
        /// Runs MoveEngine on a LongRunning task with restartAlreadyRequired set to false. A
        /// successful move restarts the host only when MoveEngine reports files in use, a failed
        /// stop, or a major version change; otherwise the new engine is already running in-process.
        /// A failed move restarts the host unless the source folder was missing, because that check
        /// returns before restartRequired is set.
        /// </summary>
        public void UpdateEngine(Version engineSiriusVersion, String newVersionLocation)
        {
            log.Info("Attempt to reload the engine");
            var task = Task.Factory.StartNew(() =>
            {
                bool restartRequired;
                string msg;
                if (this.MoveEngine(engineSiriusVersion, newVersionLocation, false, out restartRequired, out msg))
                {
                    log.Info("Successfully moved engine");

                    if (restartRequired)
                    {
                        RequestHostRestart("Service restarting to load new engine version");
                    }
                }
                else if (restartRequired)
                {
                    RequestHostRestart(msg);
                }
            }, TaskCreationOptions.LongRunning);
        }


        /// <summary>
        /// Returns the part of fullPath that follows basePath, matched case-insensitively, after
        /// adding a trailing separator to basePath if it lacks one. Example: fullPath
        /// C:\App\Engine\x64\data with basePath C:\App\Engine gives x64\data. Equal paths, no
        /// match, or nothing after the base each give an empty string, which Path.Combine treats as
        /// the base folder itself. LastIndexOf means the last occurrence of the base inside
        /// fullPath is used.
        /// </summary>
        protected string GetSubDirPath(string fullPath, string basePath)
        {
            if (fullPath.Equals(basePath, System.StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            int pos;
            if ((pos = fullPath.LastIndexOf(basePath, System.StringComparison.OrdinalIgnoreCase)) == -1)
            {
                return string.Empty;
            }

            int len = pos + basePath.Length;
            if (len >= fullPath.Length)
            {
                return string.Empty;
            }
            return (fullPath.Substring(len));
        }

        protected bool MoveEngine(Version engineSiriusVersion, string newVersionLocation, bool restartAlreadyRequired, out bool restartNecessary, out string errorMessage)
        {
            restartNecessary = false;
            errorMessage = String.Empty;

            if (!Directory.Exists(newVersionLocation))
            {
                log.ErrorFormat("Could not locate new engine files {0}", newVersionLocation);
                return false;
            }

            // The monitor is enabled while the old engine is still referenced, because
            // EnableServiceMonitor reads the engine field and Shutdown below clears it.
            log.Info("Enabling the service monitor before shutting down the old engine");
            EnableServiceMonitor();
            log.Info("Shutting Down old engine");
            try
            {
                // Called on the field, not the Engine property, so no engine is loaded just to be
                // stopped. If none is loaded, the resulting exception goes to the catch below,
                // which sets restartNecessary.
                using (ITaskWaitable stopTask = this.engine.StopAsync())
                {
                    stopTask.Wait();
                }
                this.Shutdown();
            }
            catch (Exception eStop)
            {
                log.Error("Error stopping engine. Attempting to update anyways.", eStop);
                restartNecessary = true;
            }
            bool filesMoved = false;

            log.Info("Moving old engine files");

            try
            {
                FileVersionInfo engineFileVersion = null;
                FileVersionInfo oldVersionInfo = null;
                errorMessage = "Could not remove existing unloaded dir";

                string engineFolder = Path.Combine(RootFolder, "Engine");

                var currentEngine = new DirectoryInfo(engineFolder);
                string unLoadedFolder = Path.Combine(DataFolder, "Cache", "unloaded");
                if(!Directory.Exists(unLoadedFolder))
                {
                    Directory.CreateDirectory(unLoadedFolder);
                }
                string engineUnloaded = Path.Combine(unLoadedFolder, "Engine");
                if (Directory.Exists(engineUnloaded))
                {
                    try
                    {
                        new DirectoryInfo(engineUnloaded).RecursiveDelete(false);
                        if (Directory.Exists(engineUnloaded))
                        {
                            //Remaining files still exist
                            RenameFolderToOld(engineUnloaded);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure to clear the old backup is only logged; the copy below can
                        // then fail with existing files, which stops the update before any
                        // installed engine file is changed.
                        log.Error($"Could not remove or rename folder {engineUnloaded}", ex);
                    }
                }


                errorMessage = "Could not move existing version to unloaded dir";
                if (!Directory.Exists(engineUnloaded))
                {
                    Directory.CreateDirectory(engineUnloaded);
                }
                try
                {
                    // Only EAEngine.dll's version is read from the installed files. It is stored
                    // in engineFileVersion and holds the pre-update version that is compared at
                    // the end.
                    foreach (var file in currentEngine.GetFiles())
                    {
                        if (file.FullName.EndsWith("EAEngine.dll", StringComparison.InvariantCultureIgnoreCase))
                        {
                            engineFileVersion = FileVersionInfo.GetVersionInfo(file.FullName);
                        }
                        var target = Path.Combine(engineUnloaded, file.Name);
                        file.CopyTo(target);
                    }

                    // AllDirectories lists every nested folder. Each is recreated under the backup
                    // by its path relative to Engine, and its own files are copied there; the
                    // top-level files were copied by the loop above.
                    foreach (var subFolder in currentEngine.GetDirectories("*", SearchOption.AllDirectories))
                    {
                        //a value that would be the folder name
                        var subdir = GetSubDirPath(subFolder.FullName, currentEngine.FullName);
                        var subdirPath = Path.Combine(engineUnloaded, subdir);
                        if (!Directory.Exists(subdirPath))
                        {
                            Directory.CreateDirectory(subdirPath);
                        }

                        //now copy the files in this folder to the destdir
                        foreach (var subFile in subFolder.GetFiles())
                        {
                            var file = Path.Combine(subdirPath, subFile.Name);
                            subFile.CopyTo(file);
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Error("Could not copy old version to unloaded dir", e);
                    // Rethrowing here aborts before any installed engine file is touched.
                    // filesMoved is still false at this point, so the catch skips PutEngineBack.
                    throw;
                }
                log.Info("Copying new engine files");
                errorMessage = "Could not get file list";
                DirectoryInfo newEngine = new DirectoryInfo(newVersionLocation);
                // The list collects top-level files first, then each nested folder's files. Every
                // target subfolder is created before any move, so moves into nested paths find
                // their folder.
                var fileList = newEngine.GetFiles().ToList();
                errorMessage = "Could not create engine folder to install";
                if (!Directory.Exists(engineFolder))
                {
                    Directory.CreateDirectory(engineFolder);
                }

                foreach (var subFolder in newEngine.GetDirectories("*", SearchOption.AllDirectories))
                {
                    fileList.AddRange(subFolder.GetFiles());
                    var subdir = GetSubDirPath(subFolder.FullName, newEngine.FullName);
                    var subdirPath = Path.Combine(engineFolder, subdir);
                    if (!Directory.Exists(subdirPath))
                    {
                        Directory.CreateDirectory(subdirPath);
                    }
                }
                errorMessage = "Error copying new files from extracted folder";
                // With a version the suffix looks like .V1.2.3.4.old, so leftovers renamed aside
                // under different versions do not clash.
                string fileMoveCopyExtension = engineSiriusVersion == null ? ".old" : $".V{engineSiriusVersion}.old";

                foreach (FileInfo file in fileList)
                {
                    if (file.FullName.EndsWith("EAEngine.dll", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Here oldVersionInfo is read from the new version's EAEngine.dll, the
                        // opposite of engineFileVersion.
                        oldVersionInfo = FileVersionInfo.GetVersionInfo(file.FullName);
                    }
                    var subdir = GetSubDirPath(file.DirectoryName, newEngine.FullName);
                    var destFile = Path.Combine(engineFolder, subdir, file.Name);
                    // backup is the installed subfolder path and appears only in the log message
                    // on the next line.
                    var backup = Path.Combine(currentEngine.FullName, subdir);
                    try
                    {
                        log.Info("Copying " + file.FullName + " to " + backup);
                        if (System.IO.File.Exists(destFile))
                        {
                            try
                            {
                                System.IO.File.Delete(destFile);
                                filesMoved = true;
                            }
                            catch (Exception ex)
                            {
                                // Any installed file that refuses deletion forces a host restart
                                // instead of the in-process reload.
                                restartNecessary = true;
                                var oldDestFile = destFile + fileMoveCopyExtension;
                                log.Debug(">> Could not delete file... " + ex.Message);
                                log.Debug("   Attempting to rename to " + oldDestFile);
                                if (System.IO.File.Exists(oldDestFile))
                                {
                                    System.IO.File.Delete(oldDestFile);
                                }
                                try
                                {
                                    //Some files like the im not reloading. attempting to move the old instance out of the way.
                                    System.IO.File.Move(destFile, oldDestFile);
                                    filesMoved = true;
                                    log.Debug("   Renaming file successful: " + destFile);
                                }
                                catch (Exception exi)
                                {
                                    log.Warn("   Renaming failed -- reason: " + exi.Message + ": [" + destFile + " --> " + oldDestFile + "] ");
                                    throw;
                                }
                            }
                        }
                        file.MoveTo(destFile);
                    }
                    catch (Exception ex)
                    {
                        log.Error(">> Error moving " + file.FullName + " to " + destFile + " -- reason:" + ex.Message);
                        throw;
                    }
                }
                // Compares the major parts of the installed and new EAEngine.dll. The
                // null-conditional access makes a missing EAEngine.dll on one side count as a
                // change (3 against null), while two missing files compare equal.
                if (engineFileVersion?.FileMajorPart != oldVersionInfo?.FileMajorPart)
                {
                    log.Info("Restarting engine due to major version change");
                    restartNecessary = true;
                }

                if (restartNecessary)
                {
                    log.Info("Restarting engine because some files were in use");
                    return true;
                }
                // The combined update passes true here because the service move already needs a
                // host restart, so the engine is left to load after that restart.
                if (restartAlreadyRequired)
                {
                    log.Info("Engine does not require a restart, but a restart is already required");
                    return true;
                }

                log.Info("Starting new engine");
                errorMessage = "Could not load engine";
                // Shutdown cleared the field, so LoadEngine creates a fresh proxy over the newly
                // moved files.
                this.LoadEngine();
                errorMessage = "Could not initialize engine";
                using (ITaskWaitable taskWait = this.engine.InitializeAsync(this))
                {
                    taskWait.Wait();
                }
                log.Info("New version running");

                return true;
            }
            catch (Exception ex)
            {
                log.Error(errorMessage, ex);

                if (filesMoved)
                {
                    this.PutEngineBack();
                }
                // Any failure in the file phase reports restartNecessary as true, whether or not
                // the rollback ran.
                restartNecessary = true;
                return false;
            }
        }

        /// <summary>
        /// Restores by moving whole folders rather than single files. The current Engine folder is
        /// renamed to Engine_bad, and the backup folder is moved into its place, which also removes
        /// the unloaded Engine path. If Engine cannot be moved aside, for example because
        /// Engine_bad already exists, nothing is restored and the method returns after logging.
        /// LoadEngine also calls this when creating the proxy reports failresume.
        /// </summary>
        private void PutEngineBack()
        {
            log.Warn("Putting Engine back... update failed");
            string unLoadedFolder = Path.Combine(DataFolder, "Cache", "unloaded", "Engine");
            string engineFolder = Path.Combine(RootFolder, "Engine");
            if (Directory.Exists(unLoadedFolder))
            {
                if (Directory.Exists(engineFolder))
                {
                    //move version out of the way so we can move old back
                    try
                    {
                        Directory.Move(engineFolder, engineFolder + "_bad");
                    }
                    catch (Exception exParentMoveToBad)
                    {
                        log.Error("Kind of stuck here... can't move current version out so we can move old version back", exParentMoveToBad);
                        return;
                    }
                }


                try
                {
                    Directory.Move(unLoadedFolder, engineFolder);
                    log.Info("Old engine version restored");
                }
                catch (Exception exMoveOldBack)
                {
                    log.Error("Error moving old version back to current installation folder", exMoveOldBack);
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the engine's StartServiceMonitor result, or false when no engine is loaded or
        /// the call throws. It reads the field, so it never causes an engine to load.
        /// </summary>
        private bool EnableServiceMonitor()
        {
            try
            {
                if (this.engine != null)
                {
                    return this.engine.StartServiceMonitor();
                }
                else
                {
                    log.Info("Engine does not support IEAEngineControllerV7 interface");
                }
            }
            catch (Exception e)
            {
                log.Error("Could not enable the service monitor", e);
            }

            return false;
        }

        /// <summary>
        /// Arms restart paths and then stops the service. It tries the engine's service monitor and
        /// a PowerShell script written to the temp folder. Only if both report failure does it
        /// launch this executable with -protectedrestart. StopService runs whichever path
        /// succeeded, since the helpers catch their own exceptions.
        /// </summary>
        public void RequestHostRestart(string reason)
        {
            log.InfoFormat("Calling restart for {0}", reason);
            try
            {
                bool enabledMonitor = this.EnableServiceMonitor();
                // The script is started even when the monitor was enabled, so two restart paths
                // can be armed at once.
                bool monitorIsEnabled = this.StartRestartServiceBatch();

                if (!enabledMonitor && !monitorIsEnabled)
                {                    
                    this.CallProtectedRestart();                   
                }

                this.StopService();                
            }
            catch (Exception e)
            {
                log.Error("Could not restart", e);
            }
        }

        /// <summary>
        /// This is a Powershell script we will write out to the file system 
        /// before calling. Since this script can only run if the service is
        /// down. 
        /// The powershell script is a fall back method just in case the service monitor
        /// is not active for some reason.
        /// </summary>
        /// <returns>TRUE if the script started</returns>
        private bool StartRestartServiceBatch()
        {
            bool restartorMonitorEnabled = false;
            try
            {
                log.Info("Writing out restart service bat file");
                // The timestamp uses a 12-hour clock with AM or PM. The GUID in N format adds 32
                // hex digits, which keeps the name unique so FileMode.CreateNew below does not hit
                // an existing file.
                string restart = Path.Combine(Path.GetTempPath(), "restartservice_" + System.DateTime.Now.ToString("yyyy_MM_dd_hhmmsstt") + "_" + Guid.NewGuid().ToString("N") + ".ps1");
                // If the resource name is not embedded, GetManifestResourceStream returns null and
                // the CopyTo below throws. The catch turns that into a false result.
                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("IxleRel.Utils.restartservice.ps1"))
                {
                    log.Info("Writing restart service Powershell script file to " + restart);
                    using (FileStream file = new FileStream(restart, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        resource.CopyTo(file);
                    }
                }

                // A true result means only that the powershell process was launched, not that the
                // script ran. RemoteSigned lets a locally written unsigned script run.
                log.Info("Starting restart service Powershell script file " + restart);

                //Powershell commands are anoying... dont do stuff like "-File script.ps1" ... you have to do "-File c:\script.ps1" 
                restartorMonitorEnabled = System.Diagnostics.Process.Start("powershell", "-ExecutionPolicy RemoteSigned -File \"" + restart + "\"") != null;
            }
            catch (Exception e)
            {
                log.Error("Could not start the restart service Powershell script", e);
            }
            return restartorMonitorEnabled;
        }

        /// <summary>
        /// Restarts the service by starting the current executable with the -protectedrestart option.
        /// </summary>
        /// <returns>TRUE if the process started</returns>
        private bool CallProtectedRestart()
        {
            // Runs the verifier on the current executable before launching it with
            // -protectedrestart. If verification or the launch throws, no process is started and
            // false is returned.
            bool pidStarted = false;
            try
            {
                //Restart the service if the monitor is not working
                log.Info("Restarting using the -protectedrestart option");
                string currentLocation = Assembly.GetExecutingAssembly().Location;
                FileVerifier verify = new FileVerifier();
                verify.SOLSALIXVerify(currentLocation);
                pidStarted = System.Diagnostics.Process.Start(currentLocation, " -protectedrestart") != null;
            }
            catch (Exception e)
            {
                log.Error("Could not restart using -protectedrestart", e);
            }
            return pidStarted;
        }

        #region IEAHostUpdateServiceAndEngine Members

        public void UpdateServiceAndEngine(String newServiceVersionLocation, String newEngineVersionLocation)
        {
            // A null version gives the plain .old suffix to engine files renamed aside.
            this.UpdateServiceAndEngineV2(null, newServiceVersionLocation, newEngineVersionLocation);
        }

        /// <summary>
        /// Updates the service first, then the engine, on one LongRunning task. A failed service
        /// move ends the task with only a log entry, and the engine is not touched. Any exception
        /// inside the task, including one thrown by PutServiceBack, is caught and logged here.
        /// </summary>
        public void UpdateServiceAndEngineV2(Version engineSiriusVersion, String newServiceVersionLocation, String newEngineVersionLocation)
        {
            log.Info("Attempting to load new versions of service and engine");
            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    bool serviceHandlesRestart;
                    string msg;
                    bool serviceUpdated = this.MoveService(newServiceVersionLocation, out serviceHandlesRestart, out msg);
                    if (!serviceUpdated)
                    {
                        log.Error($"Could not update service {msg}");
                        return;
                    }

                    bool restartRequired;
                    string enginemsg;
                    // serviceHandlesRestart is passed as restartAlreadyRequired. MoveService sets
                    // it to true as soon as it starts moving files, so a successful service move
                    // always makes MoveEngine skip the in-process engine reload.
                    bool engineUpdated = this.MoveEngine(engineSiriusVersion, newEngineVersionLocation, serviceHandlesRestart, out restartRequired, out enginemsg);
                    if (!engineUpdated)
                    {
                        log.Error($"Could not update engine {enginemsg}");
                    }

                    // serviceUpdated is always true by this point, so the branch depends on
                    // engineUpdated alone. When the engine fails, serviceHandlesRestart is true
                    // after any successful service move, and the restart uses MoveService's
                    // message, which is empty on success.
                    if (serviceUpdated && engineUpdated)
                    {
                        log.Info("Successfully update engine and service");
                        RequestHostRestart("Updated service and engine");
                    }
                    else if (serviceHandlesRestart)
                    {
                        RequestHostRestart(msg);
                    }
                    else if (restartRequired)
                    {
                        RequestHostRestart(enginemsg);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("An error occured while updating the service and the engine", ex);
                }
            }, TaskCreationOptions.LongRunning);
        }


        #endregion

        /// <summary>
        /// Forwards only if the loaded engine implements IEAEngineHandlesResume. It reads the
        /// field, so with no engine loaded the type check fails and the call is just logged.
        /// </summary>
        public void Resume()
        {
            try
            {
                if (this.engine is IEAEngineHandlesResume)
                {
                    (this.engine as IEAEngineHandlesResume).Resume();
                }
                else
                {
                    log.Info("Engine does not support resume");
                }
            }
            catch (Exception ex)
            {
                log.Error("Error asking engine to resume", ex);
            }
        }

        /// <summary>
        /// Works from the executing assembly's folder. Exceptions from ExtractCutFile are not
        /// caught, so a failed copy reaches the caller.
        /// </summary>
        public static void VerifyCriticalAssemblySigning()
        {
            string rootFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Ensure MBCut.dll is correct version in the root folder for verifying other files
            ExtractCutFile(rootFolder);
        }

        /// <summary>
        /// Extracts the embedded mbcut.dll resource to a temp file and replaces the root folder's
        /// copy only when its file version or hash differs. The temp file is removed before and
        /// after. A replacement first deletes every root file matching mbcut*.???, logging each
        /// failure, and then copies the temp file in; a copy failure propagates.
        /// </summary>
        private static void ExtractCutFile(string folder)
        {
            // Despite the variable name, this is a file path: the temp folder joined with
            // mbcut.dll.
            string destTempFolder = Path.Combine(Path.GetTempPath(), MBCutFileName);
            try
            {
                SafeFileDelete(destTempFolder, 3);
                string hash;
                if (!ExtractFileResource(MBCutFileName, destTempFolder, out hash))
                {
                    // With no embedded resource, the existing root copy is kept as it is.
                    return;
                }

                string dest = Path.Combine(folder, MBCutFileName);
                if (AreCutFileVersionsEqual(destTempFolder, dest))
                {
                    // Both the file version and the hash must match to skip. Equal versions with
                    // different content still cause a replacement.
                    if (hash == GetHashFromFile(dest))
                    {
                        log.Info("Duplicate copy of selected cut already exists in root. Use existing app cut file to verify file sigs");
                        return;
                    }
                }

                //Refresh the MBCut file in the app root folder
                foreach (string file in Directory.GetFiles(folder, "mbcut*.???"))
                {
                    try
                    {
                        SafeFileDelete(file, 3);
                    }
                    catch (Exception e)
                    {
                        log.Info($"Failed to Delete cut file from main folder {file}", e);
                    }
                }

                SafeFileCopy(destTempFolder, dest);
            }
            finally
            {
                SafeFileDelete(destTempFolder, 3);
            }
        }

        /// <summary>
        /// Clears the destination with SafeFileDelete first, because File.Copy is called with
        /// overwrite set to false. If the destination was only renamed to .old, the copy still
        /// succeeds.
        /// </summary>
        private static void SafeFileCopy(string source, string destination)
        {
            try
            {
                SafeFileDelete(destination, 3);
                System.IO.File.Copy(source, destination, false);
                log.Debug($"Copied {source} to {destination} ");
            }
            catch (Exception)
            {
                log.Info($"Error Copying {source} to {destination}");
                throw;
            }
        }
        /// <summary>
        /// Deletes a file. If that fails, it renames the file to name.old, after first clearing any
        /// existing name.old the same way, so a chain such as x, x.old, x.old.old is unwound.
        /// recurseLimit bounds the depth: starting at 3 it tries x, then x.old with 2, then
        /// x.old.old with 1, and a call with 0 returns doing nothing, after which renaming onto the
        /// still-present target throws. Every failure is logged and rethrown.
        /// </summary>
        private static void SafeFileDelete(string fileName, int recurseLimit)
        {
            try
            {
                if (recurseLimit <= 0)
                {
                    log.Warn("SafeFileDelete recursion limit reached - begin unwinding");
                    return;
                }
                if (System.IO.File.Exists(fileName))
                {
                    try
                    {
                        System.IO.File.Delete(fileName);
                        log.Debug($"SafeDeleted file {fileName} ");
                    }
                    catch (Exception)
                    {
                        var oldSource = fileName + ".old";
                        if (System.IO.File.Exists(oldSource))
                        {
                            SafeFileDelete(oldSource, --recurseLimit);
                        }

                        //Our original deletion plus recursion above must delete or move the old file off of the destination, otherwise
                        // the Move below will fail anyways.
                        System.IO.File.Move(fileName, oldSource);
                        log.Debug($"Renamed {fileName} to {oldSource}");
                    }
                }
            }
            catch (Exception)
            {
                log.Info($"Failed SafeDeleting {fileName}");
                throw;
            }
        }
        /// <summary>
        /// Compares the FileVersion strings. A missing destination or any read error returns false,
        /// which leads to a replacement.
        /// </summary>
        private static bool AreCutFileVersionsEqual(string src, string dest)
        {
            try
            {
                if (!File.Exists(dest))
                {
                    return false;
                }

                FileVersionInfo srcFileInfo = FileVersionInfo.GetVersionInfo(src);
                FileVersionInfo destFileInfo = FileVersionInfo.GetVersionInfo(dest);

                return (srcFileInfo.FileVersion == destFileInfo.FileVersion);
            }
            catch (Exception e)
            {
                log.Info($"Failure while attempting to compare source and destination files prior to SafeFileCopy", e);
                return false;
            }
        }

        /// <summary>
        /// Produces dashless upper-case hex from BitConverter, the same format ExtractFileResource
        /// returns, so the two hashes compare with ==. Both use the algorithm from FipsCompliance.
        /// </summary>
        protected static string GetHashFromFile(string fileName)
        {

            using (HashAlgorithm hashAlgorithm = FipsCompliance.GetHashAlgorithm())
            using (var fileHandle = File.OpenRead(fileName))
                return BitConverter.ToString(hashAlgorithm.ComputeHash(fileHandle)).Replace("-", string.Empty);
        }
        /// <summary>
        /// Looks for a resource named namespace.MBCut.file, for example IxleRel.MBCut.mbcut.dll,
        /// and logs every resource name found. It hashes the stream, rewinds it, and writes it to
        /// fileNamePath. FileMode.CreateNew requires that the target not exist, which is why
        /// ExtractCutFile deletes the temp file beforehand. It returns false without writing when
        /// the resource is absent.
        /// </summary>
        protected static bool ExtractFileResource(string selectedfile, string fileNamePath, out string hash)
        {
            hash = string.Empty;

            var fileToExtractName = $"{typeof(EngineController).Namespace}.MBCut.{selectedfile}";
            var assembly = Assembly.GetExecutingAssembly();
            var manifestResources = assembly.GetManifestResourceNames();

            manifestResources.ToList().ForEach(m => {
                log.Debug($"Found Manifest Resource : {m}");
            });

            if (!manifestResources.Contains(fileToExtractName))
            {
                log.Info($"Selected verification resource [{fileToExtractName}] not found. Use existing app cut file to verify file sigs");
                return false;
            }


            using (HashAlgorithm hashAlgorithm = FipsCompliance.GetHashAlgorithm())
            using (var maskedResourceStream = assembly.GetManifestResourceStream(fileToExtractName))
            {

                if (maskedResourceStream == null)
                {
                    log.Info($"Failed to get resource [{fileToExtractName}] failed. Use existing app cut file to verify file sigs");
                    return false;
                }

                hash = BitConverter.ToString(hashAlgorithm.ComputeHash(maskedResourceStream)).Replace("-", string.Empty);

                // ComputeHash has read the stream to its end, so it must be rewound before the
                // bytes are written out.
                maskedResourceStream.Seek(0, System.IO.SeekOrigin.Begin);

                using (var fs = new System.IO.FileStream(fileNamePath, System.IO.FileMode.CreateNew))
                {
                    // Copies the stream one byte at a time, Length bytes in all.
                    for (int i = 0; i < maskedResourceStream.Length; i++)
                    {
                        fs.WriteByte((byte)maskedResourceStream.ReadByte());
                    }
                    fs.Close();
                }
            }

            return true;
        }
        /// <summary>
        /// Get-only, so it can be set only in the constructor, from the root folder and the catalog
        /// file name.
        /// </summary>
        public string CatalogFilePath
        {
            get;
        }
        /// <summary>
        /// When the default AppDomain is available, the stop runs on a new thread started inside
        /// that domain through DoCallBack, so this call does not wait for the stop to finish.
        /// Otherwise InternalOnlyStop runs synchronously on the caller's thread. With no stop
        /// handler nothing happens.
        /// </summary>
        public void StopService()
        {
            //Don't do this async.. anything after this wont work
            if (_internalStop != null)
            {
                if (EngineDomainProxy.adDefault != null)
                {
                    EngineDomainProxy.adDefault.DoCallBack(new System.CrossAppDomainDelegate(() =>
                    {
                        var thread = new System.Threading.Thread(() =>
                        {
                            _internalStop.InternalOnlyStop();
                        });

                        thread.Start();
                    }));

                }
                else
                {
                    _internalStop.InternalOnlyStop();
                }
            }
        }
        /// <summary>
        /// Delegates to a new SCM instance on each call, with no state kept in this class.
        /// </summary>
        public void StartService()
        {
            var scm = new SCM();
            scm.StartService();
        }
        public bool DoesServiceExist()
        {
            var scm = new SCM();
            return scm.ServiceExists();
        }

    }
}
