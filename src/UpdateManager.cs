/*
 * Keeps the installed service up to date from an update server. A background loop wakes hourly
 * and, once the configured interval has passed, asks the server whether a newer version exists. If
 * one does, it downloads the zip, backs up a fixed list of install files, extracts the zip over
 * the install directory and checks the main executable, restoring the newest backup when
 * extraction or verification fails or a step throws. The check and the apply each take a lock
 * shared by every instance, but the loop releases it between them. Each step logs to a daily file
 * and raises LogMessage or LogError, returning null or false instead of throwing.
 */
using System;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Configuration;

namespace NotificationSender
{
    /// <summary>
    /// UPDATE MANAGER
    /// Handles automatic updates from server
    /// </summary>
    public class UpdateManager
    {
        /// <summary>
        /// Base URL for the version query; CheckForUpdates appends clientId and currentVersion to
        /// it as query parameters.
        /// </summary>
        private string _updateCheckUrl;
        /// <summary>
        /// Only written to the log at startup; the download itself uses the URL the server returns
        /// in UpdateInfo.DownloadUrl.
        /// </summary>
        private string _updateDownloadUrl;
        /// <summary>
        /// Base directory of the running app domain: the zip is extracted here, backups copy from
        /// here and logs go to its Logs subfolder.
        /// </summary>
        private string _installDir;
        /// <summary>
        /// Holds downloaded zips named update_v{version}.zip; CleanupOldUpdates keeps the newest
        /// two after each successful update.
        /// </summary>
        private string _updateDir;
        /// <summary>
        /// Holds one timestamped subfolder per backup; CleanupOldBackups keeps five by creation
        /// time and RollbackUpdate restores the one that sorts last by name.
        /// </summary>
        private string _backupDir;
        /// <summary>
        /// MinValue makes the first pass of the checker loop due at once; it is set only after a
        /// pass finishes without an escaping exception.
        /// </summary>
        private DateTime _lastUpdateCheck = DateTime.MinValue;
        /// <summary>
        /// Minimum time between checks; the loop only wakes hourly, so an interval under an hour
        /// still allows at most one check per wake.
        /// </summary>
        private TimeSpan _updateCheckInterval;

        public event Action<string> LogMessage;
        public event Action<Exception> LogError;

        /// <summary>
        /// Reads settings, derives the directory paths and creates the Updates and Backups folders;
        /// any failure is logged and leaves the remaining fields unset instead of throwing.
        /// </summary>
        public UpdateManager()
        {
            try
            {
                _updateCheckUrl = ConfigurationManager.AppSettings["UpdateCheckUrl"] 
                    ?? "https://updates.example/api/notification-service/check-update";
                
                _updateDownloadUrl = ConfigurationManager.AppSettings["UpdateDownloadUrl"] 
                    ?? "https://updates.example/api/notification-service/download";
                
                _installDir = AppDomain.CurrentDomain.BaseDirectory;
                _updateDir = Path.Combine(_installDir, "Updates");
                _backupDir = Path.Combine(_installDir, "Backups");
                
                // Check update every 24 hours
                if (int.TryParse(ConfigurationManager.AppSettings["UpdateCheckIntervalHours"] ?? "24", out int hours))
                {
                    // A setting of 12 gives a 12-hour interval; a missing setting parses the 24
                    // default, and an unparsable one such as abc reaches the else branch with the
                    // same 24 hours.
                    _updateCheckInterval = TimeSpan.FromHours(hours);
                }
                else
                {
                    _updateCheckInterval = TimeSpan.FromHours(24);
                }

                // Create directories
                Directory.CreateDirectory(_updateDir);
                // Both folders must exist before downloads save into Updates and backups create
                // subfolders in Backups; CreateDirectory does nothing for a folder that already
                // exists.
                Directory.CreateDirectory(_backupDir);

                // Logging starts only after _installDir is set, because Log builds its file path
                // from it.
                Log("? UpdateManager initialized");
                Log($"   Update Check URL: {_updateCheckUrl}");
                Log($"   Download URL: {_updateDownloadUrl}");
                Log($"   Update Interval: {_updateCheckInterval.TotalHours} hours");
            }
            catch (Exception ex)
            {
                // If _installDir is still null here, Error's Path.Combine throws inside its own
                // catch, so neither the file entry nor the LogError event is produced.
                Error("UpdateManager initialization failed", ex);
            }
        }

        /// <summary>
        /// Start automatic update checking in background
        /// </summary>
        public void StartUpdateChecker()
        {
            try
            {
                Log("?? Starting update checker...");
                
                // Returns right after queuing the loop; each call queues another endless loop, and
                // all of them share _lastUpdateCheck.
                Task.Run(async () =>
                {
                    // Runs until the process ends with no cancellation; the lambda blocks its pool
                    // thread in Thread.Sleep between passes.
                    while (true)
                    {
                        try
                        {
                            // Check if it's time to check for updates
                            if (DateTime.Now - _lastUpdateCheck >= _updateCheckInterval)
                            {
                                Log("?? Checking for updates...");
                                // Null covers no update, an unparsable reply and a failed request
                                // alike, so each of them simply waits for the next interval.
                                var updateInfo = CheckForUpdates();
                                if (updateInfo != null)
                                    DownloadAndApplyUpdate(updateInfo);
                                
                                // Stamped after the attempt whether or not an update was applied,
                                // so a failed download is not retried until the interval passes
                                // again.
                                _lastUpdateCheck = DateTime.Now;
                            }
                            
                            // Check every hour
                            System.Threading.Thread.Sleep(TimeSpan.FromHours(1));
                        }
                        catch (System.Threading.ThreadAbortException)
                        {
                            throw; // stopping: don't sleep in the catch (it holds up the abort)
                        }
                        catch (Exception ex)
                        {
                            // Reached only when something outside the check and apply throws,
                            // since both catch their own errors; _lastUpdateCheck stays unchanged,
                            // so the pass is retried after the hour.
                            Error("Update checker loop error", ex);
                            System.Threading.Thread.Sleep(TimeSpan.FromHours(1));
                        }
                    }
                });

                Log("? Update checker started");
            }
            catch (Exception ex)
            {
                Error("Failed to start update checker", ex);
            }
        }

        /// <summary>
        /// Check for available updates
        /// </summary>
        public UpdateInfo CheckForUpdates()
        {
            // The static lock serializes checks and applies across all UpdateManager instances.
            lock (_lock)
            {
                try
                {
                    Log("?? Checking for updates from server...");

                    using (var client = new WebClient())
                    {
                        // ServicePointManager settings are process-wide: forcing Tls12 here
                        // replaces the protocol set for every later connection in the process, not
                        // just this client.
                        ServicePointManager.DefaultConnectionLimit = 10;
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        var clientId = ConfigurationManager.AppSettings["ClientId"] ?? "Unknown";
                        // Reads version.txt or the assembly version on each check, so a freshly
                        // extracted version.txt is reported on the next check.
                        var currentVersion = GetCurrentVersion();

                        var checkUrl = $"{_updateCheckUrl}?clientId={clientId}&currentVersion={currentVersion}";
                        
                        Log($"?? Check URL: {checkUrl}");

                        var response = client.DownloadString(checkUrl);
                        var updateInfo = ParseUpdateInfo(response);

                        if (updateInfo != null && updateInfo.HasUpdate)
                        {
                            Log($"? Update available: v{updateInfo.NewVersion} (Current: v{currentVersion})");
                            Log($"   Changes: {updateInfo.ChangeLog}");
                            // Integer division rounds down at each step: 5,500,000 bytes gives
                            // 5371 KB and then 5 MB, and anything under 1 MB logs as 0.
                            Log($"   Size: {updateInfo.FileSize / 1024 / 1024} MB");
                            return updateInfo;
                        }
                        else
                        {
                            Log("? No updates available");
                            // A parsed reply without hasUpdate true also ends here, so callers get
                            // null, never an UpdateInfo with HasUpdate false.
                            return null;
                        }
                    }
                }
                catch (WebException ex)
                {
                    // A timeout is logged as a plain message and so does not raise LogError; every
                    // other WebException status does.
                    if (ex.Status == WebExceptionStatus.Timeout)
                    {
                        Log("?? Update check timeout - server not responding");
                    }
                    else
                    {
                        Error("Update check failed", ex);
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    Error("Error checking for updates", ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Download and extract update
        /// </summary>
        public bool DownloadAndApplyUpdate(UpdateInfo updateInfo)
        {
            // Runs download, backup, extract, verify and cleanup in that order; the backup must
            // exist before extraction overwrites files, because RollbackUpdate restores from the
            // newest backup.
            lock (_lock)
            {
                try
                {
                    Log($"?? Downloading update v{updateInfo.NewVersion}...");

                    // The file name embeds NewVersion; if the server reply lacked it, the null
                    // interpolates as empty and the name becomes update_v.zip.
                    var updateZipPath = Path.Combine(_updateDir, $"update_v{updateInfo.NewVersion}.zip");

                    // Download update
                    if (!DownloadUpdate(updateInfo.DownloadUrl, updateZipPath))
                    {
                        Log("? Download failed");
                        // Returns before any backup, so the install directory is untouched and no
                        // rollback is needed.
                        return false;
                    }

                    Log($"? Download complete: {new FileInfo(updateZipPath).Length / 1024} KB");

                    // Backup current version
                    if (!BackupCurrentVersion())
                    {
                        Log("? Backup failed - aborting update");
                        // A failed backup stops the update before extraction, leaving the current
                        // files in place.
                        return false;
                    }

                    Log("? Backup created");

                    // Extract update using Shell
                    if (!ExtractUpdate(updateZipPath))
                    {
                        Log("? Extraction failed - rolling back");
                        // Restores the backup made a few steps earlier, which sorts last by its
                        // timestamp name.
                        RollbackUpdate();
                        return false;
                    }

                    Log("? Update extracted");

                    // Verify update
                    if (!VerifyUpdate())
                    {
                        Log("? Update verification failed - rolling back");
                        RollbackUpdate();
                        return false;
                    }

                    // Cleanup follows only a passed verification, so old zips are pruned only
                    // after a successful update.
                    Log("? Update verified");

                    // Clean up
                    CleanupOldUpdates();

                    Log($"? Update v{updateInfo.NewVersion} successfully applied");
                    // Nothing in this class restarts the process; the extracted files take effect
                    // once the service is started again.
                    Log("?? Service will restart to use new version");

                    return true;
                }
                catch (Exception ex)
                {
                    Error("Update application failed", ex);
                    // A throw from any step still rolls back; a throw before BackupCurrentVersion
                    // ran, such as from a null updateInfo, restores the newest backup left by an
                    // earlier run.
                    RollbackUpdate();
                    return false;
                }
            }
        }

        /// <summary>
        /// Download update zip
        /// </summary>
        private bool DownloadUpdate(string downloadUrl, string savePath)
        {
            try
            {
                using (var client = new WebClient())
                {
                    ServicePointManager.DefaultConnectionLimit = 10;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    // Add progress tracking
                    client.DownloadProgressChanged += (s, e) =>
                    {
                        int progress = (int)((e.BytesReceived * 100) / e.TotalBytesToReceive);
                        if (progress % 10 == 0) // Log every 10%
                        {
                            Log($"?? Download progress: {progress}%");
                        }
                    };

                    Log($"?? Downloading from: {downloadUrl}");
                    client.DownloadFile(downloadUrl, savePath);

                    // Network and file errors are thrown by DownloadFile and caught below, so
                    // false means either an exception or a missing file.
                    return File.Exists(savePath);
                }
            }
            catch (Exception ex)
            {
                Error("Failed to download update", ex);
                return false;
            }
        }

        /// <summary>
        /// Backup current version before update
        /// </summary>
        private bool BackupCurrentVersion()
        {
            try
            {
                // The fixed-width timestamp makes name order match time order, which
                // RollbackUpdate relies on; two backups in the same second share one folder and
                // overwrite its files.
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var backupPath = Path.Combine(_backupDir, $"backup_{timestamp}");

                Directory.CreateDirectory(backupPath);

                // Backup critical files
                var filesToBackup = new[]
                {
                    "JalteZo.exe",
                    "App.config",
                    "WhatsappSeleniumSender.cs",
                    "FeeSignalRListener.cs",
                    "SchedulerEngine.cs"
                };

                // Files missing from the install directory are skipped without error, so a backup
                // can hold fewer files than listed, or none.
                foreach (var fileName in filesToBackup)
                {
                    var sourcePath = Path.Combine(_installDir, fileName);
                    if (File.Exists(sourcePath))
                    {
                        var destPath = Path.Combine(backupPath, fileName);
                        File.Copy(sourcePath, destPath, true);
                    }
                }

                // Keep only last 5 backups
                CleanupOldBackups();

                // CleanupOldBackups runs after the new folder exists, so the five kept include
                // this backup.
                return true;
            }
            catch (Exception ex)
            {
                Error("Failed to backup current version", ex);
                return false;
            }
        }

        /// <summary>
        /// Extract update zip using Shell (COM)
        /// </summary>
        private bool ExtractUpdate(string zipPath)
        {
            try
            {
                Log($"?? Extracting update from: {zipPath}");

                // Use Shell.Application COM object
                ExtractZipUsingShell(zipPath, _installDir);

                // Reaching here means only that ExtractZipUsingShell did not throw; whether the
                // right files were written is judged by VerifyUpdate.
                return true;
            }
            catch (Exception ex)
            {
                Error("Failed to extract update", ex);
                return false;
            }
        }

        /// <summary>
        /// Extract zip using Shell
        /// </summary>
        private void ExtractZipUsingShell(string zipPath, string destinationDir)
        {
            try
            {
                // Late-bound COM through dynamic: NameSpace opens the zip as a folder, and
                // CopyHere copies its items into the destination folder.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                dynamic zipFolder = shell.NameSpace(zipPath);
                dynamic destFolder = shell.NameSpace(destinationDir);

                destFolder.CopyHere(zipFolder.Items(), 20); // 20 = no progress dialog, yes to all
            }
            catch (Exception ex)
            {
                Error("Shell extraction failed", ex);
                // Rethrows after logging so ExtractUpdate returns false and the update rolls back;
                // the failure is logged twice, here and there.
                throw;
            }
        }

        /// <summary>
        /// Verify update integrity
        /// </summary>
        private bool VerifyUpdate()
        {
            try
            {
                Log("?? Verifying update...");

                // Check if main executable exists
                var exePath = Path.Combine(_installDir, "JalteZo.exe");
                // Only the main executable is checked; no other file from the zip is inspected.
                if (!File.Exists(exePath))
                {
                    // These throws are caught below and turned into false with a logged error, so
                    // callers never see them.
                    throw new Exception("Executable not found after update");
                }

                // Check file size (should be reasonable)
                var exeInfo = new FileInfo(exePath);
                // The limit is 102,400 bytes: a 90,000-byte executable fails and a 150,000-byte
                // one passes.
                if (exeInfo.Length < 100 * 1024) // Less than 100KB is suspicious
                {
                    throw new Exception($"Executable file too small: {exeInfo.Length} bytes");
                }

                Log("? Update verification passed");
                return true;
            }
            catch (Exception ex)
            {
                Error("Update verification failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Rollback to previous version
        /// </summary>
        private void RollbackUpdate()
        {
            try
            {
                Log("?? Rolling back to previous version...");

                // Every subfolder of Backups is a candidate, whatever its name.
                var backupDirs = Directory.GetDirectories(_backupDir);
                if (backupDirs.Length == 0)
                {
                    throw new Exception("No backups available for rollback");
                }

                // Use most recent backup
                Array.Sort(backupDirs); // backup_yyyyMMdd_HHmmss: the newest sorts last
                var latestBackup = backupDirs[backupDirs.Length - 1];
                Log($"?? Restoring from: {latestBackup}");

                // Only top-level files of the backup are copied back; files the update added that
                // are not in the backup stay in the install directory.
                var filesToRestore = Directory.GetFiles(latestBackup);

                foreach (var backupFile in filesToRestore)
                {
                    var fileName = Path.GetFileName(backupFile);
                    var destPath = Path.Combine(_installDir, fileName);
                    File.Copy(backupFile, destPath, true);
                }

                Log("? Rollback completed successfully");
            }
            catch (Exception ex)
            {
                // Failures are only logged; the caller carries on as if the rollback ran and
                // returns false.
                Error("Rollback failed - manual intervention may be needed", ex);
            }
        }

        /// <summary>
        /// Clean up old update files
        /// </summary>
        private void CleanupOldUpdates()
        {
            try
            {
                var updateFiles = Directory.GetFiles(_updateDir, "update_*.zip");
                
                // Keep only last 2 updates
                if (updateFiles.Length > 2)
                {
                    // Newest first by creation time, so indices 0 and 1 are kept; with four zips,
                    // indices 2 and 3, the two oldest, are deleted.
                    Array.Sort(updateFiles, (a, b) => 
                        File.GetCreationTime(b).CompareTo(File.GetCreationTime(a)));

                    for (int i = 2; i < updateFiles.Length; i++)
                    {
                        try
                        {
                            // A file that cannot be deleted is skipped silently and tried again
                            // after the next successful update.
                            File.Delete(updateFiles[i]);
                            Log($"??? Deleted old update: {Path.GetFileName(updateFiles[i])}");
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged as a message, not an error, and the update still counts as applied.
                Log($"?? Cleanup warning: {ex.Message}");
            }
        }

        /// <summary>
        /// Clean up old backups
        /// </summary>
        private void CleanupOldBackups()
        {
            try
            {
                var backupDirs = Directory.GetDirectories(_backupDir);
                
                // Keep only last 5 backups
                if (backupDirs.Length > 5)
                {
                    // Newest first by creation time; with seven folders, indices 5 and 6, the two
                    // oldest, are deleted with their contents.
                    Array.Sort(backupDirs, (a, b) => 
                        Directory.GetCreationTime(b).CompareTo(Directory.GetCreationTime(a)));

                    for (int i = 5; i < backupDirs.Length; i++)
                    {
                        try
                        {
                            Directory.Delete(backupDirs[i], true);
                            Log($"??? Deleted old backup: {Path.GetFileName(backupDirs[i])}");
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"?? Backup cleanup warning: {ex.Message}");
            }
        }

        /// <summary>
        /// Get current version from assembly or file
        /// </summary>
        private string GetCurrentVersion()
        {
            try
            {
                var versionFile = Path.Combine(_installDir, "version.txt");
                if (File.Exists(versionFile))
                {
                    return File.ReadAllText(versionFile).Trim();
                }

                // Fallback to assembly version
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch
            {
                // Any read or reflection failure sends Unknown to the server as the current
                // version.
                return "Unknown";
            }
        }

        /// <summary>
        /// Parse update info from JSON response
        /// </summary>
        private UpdateInfo ParseUpdateInfo(string json)
        {
            try
            {
                // Simple JSON parsing
                if (json.Contains("\"hasUpdate\":true"))
                {
                    // Matching is on exact text: hasUpdate followed by a space before true does
                    // not match, and the reply is treated as no update.
                    var updateInfo = new UpdateInfo();
                    updateInfo.HasUpdate = true;

                    // Extract version
                    int versionStart = json.IndexOf("\"newVersion\":\"");
                    // 14 is the length of the newVersion key with both quotes, the colon and the
                    // opening quote of the value; for newVersion set to 2.1.0, the value runs from
                    // the 2 to the next quote. An index of 0 counts as absent, which a reply
                    // starting with { never produces.
                    if (versionStart > 0)
                    {
                        // If no closing quote follows, IndexOf returns -1, Substring throws, and
                        // the catch below turns the whole reply into no update.
                        int versionEnd = json.IndexOf("\"", versionStart + 14);
                        updateInfo.NewVersion = json.Substring(versionStart + 14, versionEnd - (versionStart + 14));
                    }

                    // Extract download URL
                    int urlStart = json.IndexOf("\"downloadUrl\":\"");
                    // 15 is the length of the downloadUrl key with its quotes, colon and the
                    // value's opening quote; a missing key leaves DownloadUrl null.
                    if (urlStart > 0)
                    {
                        int urlEnd = json.IndexOf("\"", urlStart + 15);
                        updateInfo.DownloadUrl = json.Substring(urlStart + 15, urlEnd - (urlStart + 15));
                    }

                    // Extract change log
                    int logStart = json.IndexOf("\"changeLog\":\"");
                    // 13 covers the changeLog key text the same way; a missing key leaves
                    // ChangeLog null.
                    if (logStart > 0)
                    {
                        int logEnd = json.IndexOf("\"", logStart + 13);
                        updateInfo.ChangeLog = json.Substring(logStart + 13, logEnd - (logStart + 13));
                    }

                    // Extract file size
                    int sizeStart = json.IndexOf("\"fileSize\":");
                    if (sizeStart > 0)
                    {
                        // The value ends at the next comma, or at the next } when no comma
                        // follows; 11 skips the key, its quotes and the colon, so fileSize 5242880
                        // followed by } yields 5242880 after Trim.
                        int sizeEnd = json.IndexOf(",", sizeStart);
                        if (sizeEnd < 0) sizeEnd = json.IndexOf("}", sizeStart);
                        
                        // A value that does not parse, such as a quoted string, leaves FileSize at
                        // 0.
                        if (long.TryParse(json.Substring(sizeStart + 11, sizeEnd - (sizeStart + 11)).Trim(), out long size))
                        {
                            updateInfo.FileSize = size;
                        }
                    }

                    return updateInfo;
                }

                // Never returns null; CheckForUpdates decides by HasUpdate.
                return new UpdateInfo { HasUpdate = false };
            }
            catch (Exception ex)
            {
                Error("Failed to parse update info", ex);
                return new UpdateInfo { HasUpdate = false };
            }
        }

        private void Log(string message)
        {
            try
            {
                var logDir = Path.Combine(_installDir, "Logs");
                Directory.CreateDirectory(logDir);

                var logFile = Path.Combine(logDir, $"UpdateManager_{DateTime.Now:yyyyMMdd}.log");
                // Entries end with a blank line; the date in the file name gives one log file per
                // day.
                var logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n\n";

                File.AppendAllText(logFile, logEntry);
                
                // The event fires only after the file write succeeds, because a file error jumps
                // to the empty catch.
                LogMessage?.Invoke(message);
            }
            catch { }
        }

        private void Error(string message, Exception ex)
        {
            try
            {
                var logDir = Path.Combine(_installDir, "Logs");
                Directory.CreateDirectory(logDir);

                var logFile = Path.Combine(logDir, $"UpdateManager_{DateTime.Now:yyyyMMdd}.log");
                var logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ? {message}\n";
                
                if (ex != null)
                {
                    logEntry += $"Exception: {ex.Message}\n";
                    logEntry += $"StackTrace: {ex.StackTrace}\n";
                }
                
                logEntry += "\n";

                File.AppendAllText(logFile, logEntry);
                
                // Subscribers receive only the exception; the message text goes to the file alone.
                LogError?.Invoke(ex);
            }
            catch { }
        }

        /// <summary>
        /// Static, so one lock serves every instance of the class.
        /// </summary>
        private static readonly object _lock = new object();
    }

    /// <summary>
    /// Update Information
    /// </summary>
    public class UpdateInfo
    {
        public bool HasUpdate { get; set; }
        /// <summary>
        /// Used in the zip file name and log lines; null if the reply lacked it.
        /// </summary>
        public string NewVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string ChangeLog { get; set; }
        /// <summary>
        /// Size in bytes, as the KB and MB log lines divide it by 1024.
        /// </summary>
        public long FileSize { get; set; }
    }
}
