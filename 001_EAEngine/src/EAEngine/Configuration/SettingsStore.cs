/*
 * Persists a string-to-string dictionary as a single JSON file, optionally encrypted through an
 * IEncryption, and keeps up to five rotating numbered backups beside it. Reads and writes on one
 * instance are serialised by a lock, and writes also take a named mutex so that processes opening
 * the same name do not write the file at once. If encryption or decryption throws, the store marks
 * the crypto service as bad and stops reading, writing and backing up encrypted data. Later calls
 * retest the service with a round-trip before trying again. Load falls back to the first readable
 * backup when autoRecover is on, and Refresh merges stored values into a caller's dictionary or
 * writes the caller's values when nothing can be loaded.
 */
using BribeTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SystemInterface.IO;
using IFile = SystemInterface.IO.IFile;

namespace EAEngine.Configuration
{
    public class SettingsStore : ISettingsStore
    {
        private readonly string path;
        private readonly object sync = new object();
        private IEncryption encryptor;
        /// <summary>
        /// Starts true and turns false on any crypto exception; only CheckCryptoServiceGood can set
        /// it back to true.
        /// </summary>
        private bool isCryptoServiceGood = true;
        /// <summary>
        /// Backups are named "&lt;path&gt;.1.bak" through "&lt;path&gt;.5.bak", and Backup keeps
        /// ".1" as the most recent copy.
        /// </summary>
        private const int maxBackups = 5;
        private readonly bool autoRecover;
        private readonly IFile FileWrapper;
        private readonly IDirectory DirectoryWrapper;
        private bool prettify;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("SettingsStore");

        /// <param name="autoRecover">Try to restore from backup if settings not readable</param>
        public SettingsStore(IDirectory directoryWrap, IFile fileWrap, string settingsPath, IEncryption encryptor, bool autoRecover, bool prettify = false)
        {
            DirectoryWrapper = directoryWrap;
            FileWrapper = fileWrap;
            path = settingsPath;
            this.encryptor = encryptor;
            this.autoRecover = autoRecover;
            this.prettify = prettify;
        }

        /// <summary>
        /// Save a settings to file in path specified in constructor
        /// </summary>
        /// <param name="settings">Dictionary of settings to save</param>        
        public void Save(Dictionary<string, string> settings)
        {
            lock (sync)
            {
                // The result saying whether anything was written is dropped, so a Save blocked by
                // a failing encryptor returns without any sign to the caller.
                InternalSave(settings, true);
            }
        }

        /// <summary>
        /// Allowing not backup makes it possible to achieve recovery from "irretrievable config store"
        /// </summary>
        private bool InternalSave(Dictionary<string, string> settings, bool backupAllowed)
        {
            bool settingsWritten = false;
            // The mutex is opened by name, so every process using this same name waits on the same
            // lock, whichever settings path it writes.
            using (var mtx = new Mutex(false, "MB_EA_SETTINGS_STORE"))
            {
                bool owned;
                try
                {
                    // WaitOne with no timeout blocks until the mutex is free.
                    owned = mtx.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still owned by this thread, so it is released below.
                    owned = true;
                }
                if (owned)
                {
                    try
                    {
                        // This retests a service flagged as bad before deciding whether to back up
                        // and encrypt, so a service that works again resumes normal writes in this
                        // same call.
                        CheckCryptoServiceGood();
                        // Backups are skipped while crypto is bad, so a bad state cannot rotate
                        // good backups out, and they are also skipped when Refresh calls with
                        // backupAllowed false.
                        if (isCryptoServiceGood && autoRecover && backupAllowed)
                        {
                            Backup();
                        }
                        string settingsJson = JsonConvert.SerializeObject(settings, prettify ? Formatting.Indented : Formatting.None);
                        // Need to handle escaping of embedded json, otherwise converting back to dictionary will fail due to incorrect formatting
                        if (prettify)
                        {
                            // A value under these three keys that is not the text of a JSON object
                            // makes JObject.Parse throw; that exception leaves Save after the
                            // finally block releases the mutex.
                            bool escapingRequired = false;
                            var jo = JObject.Parse(settingsJson);
                            var obj = jo["AgentInfo"];
                            if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
                            {
                                jo["AgentInfo"] = JObject.Parse(obj.ToString());
                                escapingRequired = true;
                            }

                            obj = jo["SOLSALIXPlugin_InstallInProgressData"];
                            if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
                            {
                                jo["SOLSALIXPlugin_InstallInProgressData"] = JObject.Parse(obj.ToString());
                                escapingRequired = true;
                            }

                            obj = jo["FailedPackages"];
                            if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
                            {
                                jo["FailedPackages"] = JObject.Parse(obj.ToString());
                                escapingRequired = true;
                            }

                            if (escapingRequired)
                            {
                                // The object is serialised again only when a value was actually
                                // replaced; otherwise the indented dictionary JSON from above is
                                // written as it is.
                                settingsJson = JsonConvert.SerializeObject(jo, Formatting.Indented);
                            }
                        }

                        FileMode mode = FileMode.Create;
                        if (FileWrapper.Exists(path))
                        {
                            // Either mode writes the file from empty, so no tail of a longer
                            // earlier file is left behind.
                            mode = FileMode.Truncate;
                        }
                        if (encryptor != null)
                        {
                            if (isCryptoServiceGood) {
                                // Only encrypt when we have a known working encryption service
                                var data = string.Empty;
                                try {
                                    data = encryptor.Encrypt(settingsJson);
                                } catch (PlatformNotSupportedException excNotSupport) {
                                    this.isCryptoServiceGood = false;
                                    log.Info("Received a platform not supported exception during encrypting of settings");
                                    log.Debug(excNotSupport);
                                } catch (CryptographicException excCrypto) {
                                    this.isCryptoServiceGood = false;
                                    log.Info("Received a cryptographic exception during encrypting of settings");
                                    log.Debug(excCrypto);
                                }
                                if (isCryptoServiceGood) {
                                    var fileStreamWrap = FileWrapper.Open(path, mode, FileAccess.ReadWrite);
                                    using (var fileStream = fileStreamWrap.FileStreamInstance)
                                    using (var sw = new BinaryWriter(fileStream))
                                    {
                                        // BinaryWriter.Write(string) writes a length prefix
                                        // followed by the UTF-8 bytes; InternalLoad reads this
                                        // back with BinaryReader.ReadString, so both sides must
                                        // keep the same format.
                                        sw.Write(data);
                                        settingsWritten = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            var fileStreamWrap = FileWrapper.Open(path, mode, FileAccess.ReadWrite);
                            using (var fileStream = fileStreamWrap.FileStreamInstance)
                            using (var sw = new StreamWriter(fileStream, Encoding.UTF8))
                            {
                                sw.Write(settingsJson);
                                settingsWritten = true;
                            }
                        }
                    }
                    finally
                    {
                        // The mutex is released in finally, so a serialise or write error does not
                        // leave other writers blocked, though the exception itself still leaves
                        // the method.
                        mtx.ReleaseMutex();
                    }
                }
            }

            // True only when bytes were actually handed to the file stream, whether encrypted or
            // plain.
            return settingsWritten;
        }

        /// <summary>
        /// Load a settings store from file path provided in constructor
        /// </summary>
        /// <returns>Dictionary of loaded settings</returns>
        public Dictionary<string, string> Load()
        {
            // If the file is missing and recovery is off or not possible, this empty dictionary is
            // returned rather than null.
            var settings = new Dictionary<string, string>();
            
            lock (sync)
            {
                try {
                    // An empty dictionary counts as a failure too, so a file that holds only "{}"
                    // also triggers recovery from backup.
                    if (!InternalLoad(path, ref settings) || settings.Count == 0)
                    {
                        if (isCryptoServiceGood && autoRecover) {
                            if (this.Restore()) {
                                // Recover from backups if possible
                                log.Debug("Loading restored backup of the settings");
                                // The result of this second load is not checked; settings holds
                                // whatever the restored file yields.
                                InternalLoad(path, ref settings);
                            } else {
                                log.Debug("Unable to load restored backup of the settings");
                                // Returning null tells Refresh that recovery was tried and no
                                // readable backup exists, so it writes the caller's settings
                                // instead.
                                return null;
                            }
                        }
                    }
                } catch (TypeInitializationException) { 
                    // TypeInitializationException is rethrown. Any other exception is logged, and
                    // the dictionary is returned as it stands at that point.
                    throw;
                } catch (Exception exc) {
                    log.Warn("Unrecoverable exception occurred during loading of settings", exc);
                }
            }
            
            return settings;
        }

        /// <summary>
        /// The path parameter hides the field, so the same routine reads either the main file or a
        /// backup path given by TryBackup. On failure it leaves settings untouched and returns
        /// false.
        /// </summary>
        private bool InternalLoad(string path, ref Dictionary<string, string> settings)
        {
            bool loadedOkay = false;
            try
            {
                string json = string.Empty;
                if (FileWrapper.Exists(path))
                {
                    var fileStreamWrap = FileWrapper.Open(path, FileMode.Open, FileAccess.Read);
                    if (fileStreamWrap != null)
                    {
                        using (var fileStream = fileStreamWrap.FileStreamInstance)
                        {
                            if (fileStream.Length == 0) {
                                log.Info("Settings file was empty");
                                // Returning here disposes the stream through the using block, and
                                // an empty file counts as unreadable so that Load tries the
                                // backups.
                                return false;
                            }
                            if (encryptor != null)
                            {
                                // If the service is still bad after the recheck, json stays empty
                                // and the method returns false without reading the encrypted
                                // content.
                                CheckCryptoServiceGood();
                                if (isCryptoServiceGood)
                                {
                                    // Only decrypt when we have a known working encryption service
                                    using (var sr = new BinaryReader(fileStream))
                                    {
                                        string encrypted = sr.ReadString();
                                        try {
                                            json = encryptor.Decrypt(encrypted);
                                        } catch (PlatformNotSupportedException excNotSupport) {
                                            this.isCryptoServiceGood = false;
                                            log.Info("Received a platform not supported exception during decrypting of settings");
                                            log.Debug(excNotSupport);
                                        } catch (CryptographicException excCrypto) {
                                            this.isCryptoServiceGood = false;
                                            log.Info("Received a cryptographic exception during decrypting of settings");
                                            log.Debug(excCrypto);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // The second argument turns on byte order mark detection, which
                                // handles the BOM that the UTF-8 writer in InternalSave emits.
                                using (var sr = new StreamReader(fileStream, true))
                                {
                                    json = sr.ReadToEnd();
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(json))
                        {
                            // Deserialising "null" gives a null dictionary but still returns true;
                            // callers then check Count and fail on it.
                            // Values saved with prettify may be embedded objects; they are read
                            // back as compact JSON text.
                            var raw = JsonConvert.DeserializeObject<Dictionary<string, JToken>>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                            // JSON strings come back unchanged, JSON null becomes a null value,
                            // and any other token becomes its compact text; for example
                            // {"A":"x","N":5,"B":true} gives A="x", N="5" and B="true".
                            settings = raw?.ToDictionary(
                                kvp => kvp.Key,
                                kvp => kvp.Value == null || kvp.Value.Type == JTokenType.Null ? null
                                    : kvp.Value.Type == JTokenType.String ? (string)kvp.Value
                                    : kvp.Value.ToString(Formatting.None));
                            loadedOkay = true;
                        }
                    }
                }
            }
            catch (TypeInitializationException) {
                // Every other exception is logged and turned into a false result, so a corrupt or
                // undecryptable file makes callers try the backups.
                throw;
            }
            catch (Exception exc)
            {
                log.Warn("Exception occurred during loading of settings.");
                log.Debug(exc);
            }

            return loadedOkay;
        }
    
        /// <summary>
        /// The round-trip test runs only while the flag is false, so a service flagged as good is
        /// never retested here. With no encryptor, the flag is returned unchanged.
        /// </summary>
        private bool CheckCryptoServiceGood() {
            try {
                // Recheck encoding service just because we might have switched to a new crypto service available now
                if (!isCryptoServiceGood && encryptor != null) {
                    var teststr = "Draberia Endpoint Agent Test";
                    var encrypted = encryptor.Encrypt(teststr);
                    var decrypted = encryptor.Decrypt(encrypted);
                    // The service counts as good again only when decrypting its own output gives
                    // back exactly the original text.
                    isCryptoServiceGood = (teststr.Equals(decrypted));
                }
            } catch (Exception exc) {
                isCryptoServiceGood = false;
                log.Info("Received an exception during a recheck of cryptographic services");
                log.Debug(exc);
            }
            return isCryptoServiceGood;                    
        }

        /// <summary>
        /// Reloads the stored settings into the given dictionary once the encryption service works.  If the store
        /// cannot be loaded, the given settings are saved instead.
        /// </summary>
        public void Refresh(ref Dictionary<string, string> settings) {
            lock (sync) {
                // While crypto is bad, Refresh does nothing at all and leaves both the caller's
                // dictionary and the file unchanged.
                var cryptoServiceGood = CheckCryptoServiceGood();
                
                if (cryptoServiceGood) {
                    // Load takes the same lock again on this thread; Monitor locks are reentrant,
                    // so this does not deadlock.
                    var restoredSettings = Load();
                    if (restoredSettings != null) {
                        foreach(var kvp in restoredSettings) {
                            // Stored values overwrite or add keys, and keys that exist only in the
                            // caller's dictionary are kept.
                            settings[kvp.Key] = kvp.Value;
                        }
                    } else {
                        if (settings.Count > 0) {
                            log.Debug("Unable to refresh settings from settings store. Saving current settings instead.");
                            // Nothing is written when the caller's dictionary is empty, so an
                            // unreadable store is not replaced with an empty one.
                            this.InternalSave(settings, false);
                        }
                    }
                }
            }
            return;                    
        }

        private void Backup()
        {
            try
            {
                if (FileWrapper.Exists(path))
                {
                    // Rotation runs from the highest number down, so each move targets a name that
                    // is already free. For example, with .1 and .2 present, .2 moves to .3, .1
                    // moves to .2, and the current file is then copied to .1. A .5 present is
                    // deleted first.
                    for (int i = maxBackups; i > 0; i--)
                    {
                        var backupPath = string.Format("{0}.{1}.bak", path, i);
                        if (FileWrapper.Exists(backupPath))
                        {
                            // try to clean up last backup so we don't get old data
                            if (i == maxBackups)
                            {
                                FileWrapper.Delete(backupPath);
                            }
                            else
                            {
                                var newPath = string.Format("{0}.{1}.bak", path, i + 1);
                                FileWrapper.Move(backupPath, newPath);
                            }
                        }
                    }

                    // Now backup the config
                    var file = path + ".1.bak";
                    // The rotation has already moved any old .1 away, so this copy does not
                    // collide with an existing file.
                    FileWrapper.Copy(path, file);
                }
            }
            catch (Exception exc)
            {
                // Backup failures are only logged, and the save that called Backup goes on to
                // write the file.
                log.Warn("Could not backup settings file", exc);
            }
        }

        /// <summary>
        /// Returns true if a valid backup was found and copied over the current settings file, otherwise false
        /// </summary>
        private bool Restore()
        {
            var restored = false;
            try
            {
                var currentSettingsFile = Path.GetFileName(path);
                // The code applies no sorting, so backups are tried in the order the directory
                // listing returns them, and the first readable one wins even if it is not .1.
                var backups = GetBackupFiles();
                bool hasValidBackups = false;
                string validBackupFile = string.Empty;

                if (backups.Any()) // Perhaps we have backups..
                {
                    log.Info("Trying to restore from backup");
                    foreach (string backup in backups)
                    {
                        // A backup is read with the current encryptor, so backups written under a
                        // different key fail here and are skipped.
                        if (TryBackup(backup))  // Check backup is valid
                        {
                            log.Info("Found a valid backup file");
                            hasValidBackups = true;
                            validBackupFile = backup;
                            break;
                        }
                    }

                    if (hasValidBackups)
                    {
                        log.Info("Restoring valid backup, " + validBackupFile + ", to current settings file");

                        var tempCurrentPath = this.path + ".tmp";
                        if (FileWrapper.Exists(tempCurrentPath))
                        {
                            FileWrapper.Delete(tempCurrentPath);
                        }

                        // Make a copy of the current settings file.. just in case
                        if (FileWrapper.Exists(path))
                        {
                            // Moving the current file aside frees the path for the copy, and the
                            // moved file is deleted once the backup is in place.
                            FileWrapper.Move(path, tempCurrentPath);
                        }
                        FileWrapper.Copy(validBackupFile, path);

                        // Remove the temp file
                        if (FileWrapper.Exists(tempCurrentPath))
                        {
                            FileWrapper.Delete(tempCurrentPath);
                        }

                        restored = true;

                        var validBackupFilename = Path.GetFileName(validBackupFile);
                        // When the restored file came from an older slot such as .3, Backup
                        // rotates the backups and copies the restored file into .1, so the newest
                        // backup is readable.
                        if (!validBackupFilename.Equals(currentSettingsFile + ".1.bak", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Add a new backup for the current valid settings
                            this.Backup();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // An exception thrown after restored is set still returns true, and it is not
                // logged.
                if (!restored)
                {
                    log.Info("Unable to restore settings from backup", exc);
                }
            }

            return restored;
        }
        
        private bool TryBackup(string backup)
        {
            bool backedUp = false;
            Dictionary<string, string> backupSettings = new Dictionary<string, string>();
            // A backup counts as valid only if it loads and holds at least one entry, the same
            // test Load applies to the main file.
            if (InternalLoad(backup, ref backupSettings) && backupSettings.Count > 0)
            {
                backedUp = true;
            }

            return backedUp;
        }

        private string[] GetBackupFiles()
        {
            // The pattern matches names like "settings.json.2.bak" in the settings file's own
            // folder, without searching subfolders.
            var fileSpec = Path.GetFileName(path);
            var dir = Path.GetDirectoryName(path);
            
            if (string.IsNullOrEmpty(dir))
            {
                // A bare file name has no directory part, so FileInfo resolves it against the
                // process's current directory.
                FileInfo finfo = new FileInfo(this.path);
                dir = finfo.DirectoryName;
            }

            return DirectoryWrapper.GetFiles(dir, fileSpec + ".*.bak", SearchOption.TopDirectoryOnly);
        }

        public void Clean()
        {
            try
            {
                // Removes the main file and then every matching backup; the first failure stops
                // the remaining deletions and is only logged.
                if (FileWrapper.Exists(path))
                {
                    FileWrapper.Delete(path);
                }

                var backups = GetBackupFiles();
                foreach (string backup in backups)
                {
                    FileWrapper.Delete(backup);
                }
            }
            catch (Exception exc)
            {
                log.Error("Could not remove old settings", exc);
            }
        }

        public void SetEncryptor(IEncryption encryptor)
        {
            // Replacing the encryptor leaves the crypto flag as it is, so a new encryptor is
            // tested only if the flag is already false. Files written under the old encryptor will
            // fail to decrypt with the new one.
            this.encryptor = encryptor;
        }
    }
}
