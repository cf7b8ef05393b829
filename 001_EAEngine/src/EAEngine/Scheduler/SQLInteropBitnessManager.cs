using EAEngine.Utils;
using log4net;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace EAEngine.Scheduler
{
    /// <summary>
    /// Installs the SQLite.Interop.dll that matches the running process architecture by copying the
    /// per-architecture file over it, then deletes the other architecture copies.
    /// </summary>
    public class SQLInteropBitnessManager : ISQLInteropBitnessManager
    {
        private static readonly ILog log = LogManager.GetLogger("SQLInteropBM");

        private readonly ISystemIOWraps systemIOWraps;
        private readonly EACommon.Utils.IFileVersionInfoFactory fileVersionInfoFactory;
        private readonly string engineFolder;

        /// <summary>
        /// The files for these architectures are removed after a copy; an architecture outside this
        /// list maps to the x64 file and deletes none of them.
        /// </summary>
        private static readonly Architecture[] supportedArchs = new Architecture[] { Architecture.X86, Architecture.X64, Architecture.Arm64 };

        public SQLInteropBitnessManager(ISystemIOWraps systemIOWraps,
            EACommon.Utils.IFileVersionInfoFactory fileVersionInfoFactory,
            string engineFolder)
        {
            this.systemIOWraps = systemIOWraps;
            this.fileVersionInfoFactory = fileVersionInfoFactory;
            this.engineFolder = engineFolder;
        }



        /// <summary>
        /// ApplySQLiteInteropBitness
        /// Designed to determine if the sqlite.interop file needs to change, changing based on the version of the running
        /// architecture.
        /// </summary>
        /// <returns></returns>
        public void ApplySQLiteInteropBitness()
        {
            var arch = RuntimeInformation.ProcessArchitecture;
            
            // source and destination files
            var fileSource = Path.Combine(engineFolder, BitnessSelector(arch));
            var fileDest = Path.Combine(engineFolder, "SQLite.Interop.dll");
            
            log.Debug($"ApplySQLiteInteropBitness -- SRC={fileSource} DEST={fileDest}");

            // check if the dest is the same as the version we are copying
            //  Task 294607: this will self correct when the engine updates as both files have been updated.  The testing
            //  was done by manipulating versionInfo values via script on the SQLite.Interop.dlls.
            //
            //  SQLite.interop.x86 FileVersion/ProductVersion 9.12.1/1.0.119.0
            //  SQLite.interop.x64 FileVersion/ProductVersion 9.12.2/1.0.119.1
            if (systemIOWraps.FileWrap.Exists(fileDest) && systemIOWraps.FileWrap.Exists(fileSource))
            {
                EACommon.Utils.IFileVersionInfoWrap fileVersionInfoOfSor = fileVersionInfoFactory.Create(fileSource);
                EACommon.Utils.IFileVersionInfoWrap fileVersionInfoOfDest = fileVersionInfoFactory.Create(fileDest);

                var srcFileVersion = new FileVersionData
                {
                    FileVersion = fileVersionInfoOfSor.FileVersion,
                    ProductVersion = fileVersionInfoOfSor.ProductVersion
                };
                var destFileVersion = new FileVersionData
                {
                    FileVersion = fileVersionInfoOfDest.FileVersion,
                    ProductVersion = fileVersionInfoOfDest.ProductVersion
                };
                log.Debug($"ApplySQLiteInteropBitness -- SRC FileVersion: {srcFileVersion.FileVersion ?? "Unknown"}  ProductVersion: {srcFileVersion.ProductVersion ?? "Unknown"}");
                log.Debug($"ApplySQLiteInteropBitness -- DEST FileVersion: {destFileVersion.FileVersion ?? "Unknown"}  ProductVersion: {destFileVersion.ProductVersion ?? "Unknown"}");


                // version info is hidden in que file
                if (srcFileVersion.FileVersion == null && srcFileVersion.ProductVersion == null)
                {
                    log.Info($"ApplySQLiteInteropBitness -- Unable to determine version of new file, file most likely locked.");
                    return;
                }

                // version info the same - do nothing
                if (srcFileVersion.FileVersion == destFileVersion.FileVersion
                    && srcFileVersion.ProductVersion == destFileVersion.ProductVersion)
                {
                    log.Debug($"ApplySQLiteInteropBitness -- SQLite.interop versions IS SAME");
                    return;
                }

                // version info deferent - continue on
                log.Debug($"ApplySQLiteInteropBitness -- SQLite.interop versions ARE DIFF");
            }

            // Copy target file over the top of the SqLite.Interop.dll then delete the old version.
            // pattern was created for security case 196714 - RSA sqlite.interop tampering
            try
            {
                // Exceptions are caught below and only logged, so a failed copy leaves the process
                // running with whatever interop file remains.
                SafeFileCopy(fileSource, fileDest);

                // remove the other unused files
                var targetArchs = supportedArchs.Where(a => a != arch);
                foreach (var targetArch in targetArchs)
                {
                    var f = Path.Combine(engineFolder, BitnessSelector(targetArch));
                    SafeFileDelete(f);
                }
            }
            catch (Exception ex)
            {
                log.Warn($"ApplySQLiteInteropBitness error", ex);
            }
        }

        private string BitnessSelector(Architecture arch)
        {
            switch(arch)
            {
                case Architecture.X86:
                    return "SQLite.Interop.x86.dll";
                case Architecture.Arm64:
                    return "SQLite.Interop.a64.dll";
                default:
                    // X64 and any other architecture, such as Arm, share the x64 file.
                    return "SQLite.Interop.x64.dll";
            }
        }

        /// <summary>
        /// SafeFileCopy
        /// Attempts to copy one file over another
        /// auto cleaning the destination of old one if exists.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        private void SafeFileCopy(string source, string destination)
        {
            try
            {
                // keep the existing destination when there is nothing to copy over it
                if (!systemIOWraps.FileWrap.Exists(source))
                {
                    throw new FileNotFoundException($"Source file not found: {source}", source);
                }

                // cleanse destination
                SafeFileDelete(destination);

                systemIOWraps.FileWrap.Copy(source, destination, false);
                log.Debug($"Copied {source} to {destination} ");
            }
            catch (Exception)
            {
                log.Info($"Error Copying {source} to {destination}");
                throw; // rethrow root cause
            }
        }

        /// <summary>
        /// SafeFileDelete
        /// 
        /// A better pattern for deleting a file and handling cases where
        /// the file is locked.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="recurseLimit"></param>
        private void SafeFileDelete(string fileName, int recurseLimit = 3)
        {
            try
            {
                // Limits how many nested .old renames are cleared; at zero the method returns
                // without deleting, and a later Move may then fail because the .old target exists.
                if (recurseLimit <= 0)
                {
                    log.Warn($"SafeFileDelete recursion limit reached - begin unwinding");
                    return;
                }

                if (systemIOWraps.FileWrap.Exists(fileName))
                {
                    try
                    {
                        // will fail if process is locking the file
                        systemIOWraps.FileWrap.Delete(fileName);
                        log.Debug($"SafeDeleted file {fileName} ");
                    }
                    catch (Exception)
                    {
                        // rename the file, but first remove the rename
                        var oldName = fileName + ".old"; // could grow out of control
                        if (systemIOWraps.FileWrap.Exists(oldName))
                        {
                            // Frees the .old name before reusing it for the file that could not be
                            // deleted.
                            SafeFileDelete(oldName, recurseLimit -= 1);
                        }

                        // by changing the name - we stand a better chance of replacing the file
                        // since we do not care about the content of this file at this point.
                        systemIOWraps.FileWrap.Move(fileName, oldName);
                        log.Debug($"Renamed {fileName} to {oldName}");
                    }
                }
            }
            catch (Exception)
            {
                log.Info($"Failed SafeDeleting {fileName}");

                // Rethrows so SafeFileCopy, and in turn ApplySQLiteInteropBitness, sees the
                // failure.
                throw;
            }
        }      
    }
}
