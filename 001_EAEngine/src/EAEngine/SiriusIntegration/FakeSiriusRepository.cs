/*
 * Imitates a package repository by serving zip files built from local build output folders.
 * CreateFakeSiriusRepository must run first: it stores the engine root, and in an interactive
 * process rebuilds a "Sirius" folder with one zip per entity, built in parallel, signalling each
 * entity's event once its zip is done. In a non-interactive process it only signals the events.
 * DownloadFromRepo matches a package's FileHash.Url to an entity's PackageName, waits for that
 * signal in interactive mode or else derives the zip path from the engine root, copies the zip
 * into the temp folder and returns the copy's path in a completed task.
 */
using EAEngine.Compression;
using EAEngine.Utils;
using log4net;
using Sirius;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace EAEngine.SiriusIntegration
{
    public class FakeSiriusRepository
    {
        private List<FakeSiriusEntity> fakeEntitiesInstance;
        /// <summary>
        /// Built on first access; {debug} in each folder is later replaced by the build folder
        /// name, Controller entries are zipped without framework folders, and SharedSubFolders are
        /// zipped under a "shared" prefix.
        /// </summary>
        private List<FakeSiriusEntity> FakeEntities => fakeEntitiesInstance ?? (fakeEntitiesInstance = new List<FakeSiriusEntity>
        {
            {new FakeSiriusEntity {PackageName = "epa.win.plugin.assetmanager" , SiriusZipContentFolder = @"Plugins\EAAssetMgmtPlugin\bin\{debug}"}},
            {new FakeSiriusEntity{ PackageName = "epa.win.plugin.solsalix", SiriusZipContentFolder = @"Plugins\EAMBAMPlugin\bin\{debug}"} },
            {new FakeSiriusEntity{ PackageName = "epa.win.plugin.allefen", SiriusZipContentFolder = @"Plugins\EAIRPlugin\bin\{debug}"} },
            {new FakeSiriusEntity{ PackageName = "epa.win.useragent", SiriusZipContentFolder = @"UserAgent\bin\{debug}", SharedSubFolders = new [] { "32bit", "64bit" } } },
            {new FakeSiriusEntity{ PackageName = "epa.win.ctlr.64bit", SiriusZipContentFolder = @"Plugins\EAIRPlugin\bin\{debug}\MB3_64bit" ,  Controller = true} },
            {new FakeSiriusEntity{ PackageName = "epa.win.ctlr.32bit", SiriusZipContentFolder = @"Plugins\EAIRPlugin\bin\{debug}\MB3_32bit" , Controller = true} },
            {new FakeSiriusEntity{ PackageName = "epa.win.plugin.edr", SiriusZipContentFolder = @"Plugins\EDRPlugin\bin\{debug}", SharedSubFolders = new [] { "win32", "x64" } } },
            {new FakeSiriusEntity{ PackageName = "epa.win.plugin.siem", SiriusZipContentFolder = @"Plugins\SIEMPlugin\bin\{debug}"} }
        });

        public Task<string> DownloadFromRepo(AvailablePackage package)
        {
            // The copy is named after the package's original file name and replaces any existing
            // file of that name.
            var temp = $@"{Path.GetTempPath()}\{package.FileHash.OriginalFilename}";
            var fakeEntity = FakeEntities.FirstOrDefault(a => a.PackageName == package.FileHash.Url);
            if (fakeEntity != null)
            {
                // Interactive mode blocks until CreateFakeSiriusRepository has signalled this
                // entity, so a call made before that waits for it.
                if (Environment.UserInteractive) // Wait for push once Sirius is enabled
                {
                    if (! fakeEntity.IsDownloadReady)
                    {
                        log.Debug($"DownloadFromRepo - WaitForDownloadAvailable :  {package.FileHash.Url}");
                        fakeEntity.WaitForDownloadAvailable();
                        log.Debug($"DownloadFromRepo - Package now available for download : {package.FileHash.Url}");
                    }
                }
                else
                {
                    // Non-interactive mode never builds zips, so the path is derived once from
                    // engineRootFolder, which CreateFakeSiriusRepository sets; Url
                    // epa.win.useragent maps to root\Sirius\epa.win.useragent.zip.
                    if (string.IsNullOrEmpty(fakeEntity.DownloadZip))
                        fakeEntity.DownloadZip = $@"{Path.Combine(engineRootFolder, "Sirius")}\{package.FileHash.Url}.zip"; //In Sirius repo
                }

                log.Debug($"DownloadFromRepo - ZIP => {fakeEntity.DownloadZip}");
                // A missing zip and an unknown package both throw FileNotFoundException directly
                // from this call rather than through the returned task.
                if (!File.Exists(fakeEntity.DownloadZip))
                    throw new FileNotFoundException($"DownloadFromRepo failure - Zip file [{fakeEntity.DownloadZip}] not found for package {package.FileHash.Url}");
                if (File.Exists(temp))
                    File.Delete(temp);
                File.Copy(fakeEntity.DownloadZip, temp);
                return TaskFromResult(temp);
            }
            throw new FileNotFoundException($"DownloadFromRepo failure - Sirius entity not found in repo for package {package.FileHash.Url}");
        }

        /// <summary>
        /// Compared with ==, so only these exact lower-case extensions are zipped; a file ending in
        /// .DLL is skipped.
        /// </summary>
        private string[] goodExtensions = { ".dll", ".manifest", ".dat", ".exe", ".config", ".sys", ".bin" };
        private static readonly ILog log = LogManager.GetLogger("FakeSiriusRepository");
        private string engineRootFolder;

        public void CreateFakeSiriusRepository(string root,bool refreshAll = false)
        {
            engineRootFolder = root;
            // Zips are expected to exist already, so each entity is only marked ready.
            if (!Environment.UserInteractive) 
            {
                FakeEntities.ForEach(e => e.SetDownloadAvailable());
                return;
            }

            var siriusPath = Path.Combine(root, "Sirius");

            // At this point the process is interactive, so an existing Sirius folder and all its
            // zips are deleted and rebuilt.
            if (refreshAll || Environment.UserInteractive)
            {
                if (Directory.Exists(siriusPath))
                    Directory.Delete(siriusPath, true);                
            }

            if (!Directory.Exists(siriusPath))
                Directory.CreateDirectory(siriusPath);

            // Three levels above the assembly's folder: for C:\src\EAEngine\bin\debug\EAEngine.dll
            // this gives C:\src.
            var projectRootFolder = Directory.GetParent(Assembly.GetExecutingAssembly().Location).Parent.Parent.Parent.FullName;

            var debugFolderName = "debug";

            // Entities are zipped concurrently; each writes only its own zip file and event, and a
            // failed zip is logged inside CreateZip, so the entity is still marked ready.
            FakeEntities
                .AsParallel()
                .ForAll(e =>
            {
                var localFile = string.Format(@"{0}\{1}.zip", siriusPath, e.PackageName);
                e.DownloadZip = localFile;
                // Every listed entity has RootRelative false, so Plugins\EDRPlugin\bin\{debug}
                // resolves to Plugins\EDRPlugin\bin\debug under the project root.
                var debugFolder = Path.Combine(e.RootRelative ? engineRootFolder : projectRootFolder,
                    e.SiriusZipContentFolder.Replace("{debug}", debugFolderName));

                if (refreshAll || !File.Exists(localFile))
                {
                    log.Info($@"CreateZip for pkg {e.PackageName}  {localFile}");
                    CreateZip(debugFolder, localFile, e.Controller, e.IncludeSubDirs, e.SharedSubFolders);
                }

                e.SetDownloadAvailable();
                log.Debug($"CreateFakeSiriusRepository - Entity available for download from 'Sirius': {e}");
            });
        }

        /// <summary>
        /// Returns what follows the first parentDir.Length characters of childDir, or null if
        /// either is null or childDir lacks parentDir; C:\a\bin with C:\a\bin\32bit gives \32bit,
        /// equal paths give an empty string.
        /// </summary>
        public static string GetChildDirRelativePath(string parentDir, string childDir)
        {
            if (parentDir == null || childDir == null)
            {
                log.Debug($"GetChildDirRelativePath has null parameters, Parent: {parentDir} - Child: {childDir}");
                return null;
            }

            if (!childDir.Contains(parentDir))
            {
                log.Debug($"GetChildDirRelativePath {childDir} does not contain {parentDir} path");
                return null;
            }

            return childDir.Substring(parentDir.Length, childDir.Length - parentDir.Length);
        }

        protected void CreateZip(string debugFolder, string localFile, bool controller = false, bool includeSubDirs = false, string[] sharedSubFolders = null)
        {
            // These checks only log; the zip is attempted anyway, and any exception, including one
            // caused by a bad argument, is logged and swallowed.
            if (string.IsNullOrWhiteSpace(debugFolder) )
            {
                log.Debug($"CreateZip debugFolder parameter is null or empty");
            }

            if (string.IsNullOrWhiteSpace(localFile))
            {
                log.Debug($"CreateZip localFile parameter is null or empty");
            }

            if (!Directory.Exists(debugFolder))
            {
                log.Debug($"CreateZip {debugFolder} folder does not exist");
            }

            try
            {
                using (ICompressor compressor = new CompressionFactory().GetCompressor(localFile))
                {
                    // Top-folder files go under NET45 and NET40, or the root for controllers; each
                    // shared subfolder is then added with shared set so its files go under shared.
                    AddDirectory(compressor, debugFolder, debugFolder, controller, false, includeSubDirs);
                    if (sharedSubFolders != null && sharedSubFolders.Length > 0)
                    {
                        foreach (var sharedSubFolder in sharedSubFolders)
                        {
                            var sub = Path.Combine(debugFolder, sharedSubFolder);
                            AddDirectory(compressor, sub, debugFolder, controller, true, includeSubDirs);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Info($"Failed to create zip package {localFile}", e);
            }
        }

        protected void AddDirectory(ICompressor compressor, string folder, string baseFolder, bool controller, bool shared, bool includeSubDirs)
        {
            // A missing folder is created so GetFiles does not throw, and then adds nothing;
            // recursion keeps the same baseFolder so entry paths stay relative to it.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            AddFiles(compressor, folder, baseFolder, controller, shared);

            if (includeSubDirs)
            {
                var subDirs = Directory.GetDirectories(folder);
                foreach (var subDir in subDirs)
                {
                    AddDirectory(compressor, subDir, baseFolder, controller, shared, true);
                }
            }
        }

        protected void AddFiles(ICompressor compressor, string folder, string baseFolder, bool controller, bool shared)
        {
            // Entry prefix is this folder's path relative to baseFolder: empty for the top folder,
            // \32bit for a UserAgent shared folder.
            var parentDir = GetChildDirRelativePath(baseFolder, folder);

            var files = new DirectoryInfo(folder).GetFiles();
            foreach (var file in files)
            {
                if (goodExtensions.Any(ext => ext == file.Extension))
                {
                    if (controller)
                    {
                        compressor.AddFile(file, parentDir);
                        continue;
                    }

                    // Non-controller top-folder files are stored twice, under NET45 and NET40; a
                    // file from \32bit goes to shared\32bit; controller top-folder files land at
                    // the zip root.
                    if (shared)
                    {
                        compressor.AddFile(file, $"shared{parentDir}");
                    }
                    else
                    {
                        compressor.AddFile(file, $"NET45{parentDir}");
                        compressor.AddFile(file, $"NET40{parentDir}");
                    }
                }
            }
        }

        private static Task<TResult> TaskFromResult<TResult>(TResult result)
        {
            return Task.FromResult(result);
        }

        /// <summary>
        /// The event starts unset and stays set once signalled; IsDownloadReady polls it with a
        /// zero timeout, while WaitForDownloadAvailable blocks.
        /// </summary>
        protected class FakeSiriusEntity
        {
            public string PackageName { get; set; }
            public string SiriusZipContentFolder { get; set; }
            public bool RootRelative { get; set; }
            public bool Controller { get; set; }
            public bool IncludeSubDirs { get; set; }
            public string[] SharedSubFolders { get; set; }
            public string DownloadZip { get; set; }
            public void SetDownloadAvailable()
            {
                downloadAvailableEvent.Set();
                
            }
            public void WaitForDownloadAvailable()
            {
                downloadAvailableEvent.Wait();
            }
            public bool IsDownloadReady => downloadAvailableEvent.WaitHandle.WaitOne(0);
            public override string ToString()
            {
                return $"{PackageName} | S:{SiriusZipContentFolder} | R:{RootRelative} | C:{Controller} | {DownloadZip}";
            }

            protected System.Threading.ManualResetEventSlim downloadAvailableEvent = new System.Threading.ManualResetEventSlim(false);
        }

    }
}
