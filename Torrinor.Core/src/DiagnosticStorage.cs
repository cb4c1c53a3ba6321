/*
 * Stores diagnostic text files in a per-session folder under the user's application-data
 * directory, with all writes done on one background thread. Initialize must run first. It derives
 * a profile folder from a hash of the game profile path, moves files from the older in-profile
 * diagnostics folders into it, creates a new session folder, prunes old sessions and starts the
 * worker. WriteText checks the file name and queues a request, and the worker drains the queue,
 * writing each file through a temporary copy. Shutdown stops accepting writes and waits briefly
 * for the queue to drain.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;

namespace Torrinor.Core {
    /// <summary>
    /// Queued diagnostic artifact store in the per-user application-data directory,
    /// outside the game profile.
    ///
    /// The synchronous portion of WriteText only queues an immutable file operation.
    /// The background worker performs all filesystem mutations.
    /// </summary>
    public static class DiagnosticStorage {
        sealed class WriteRequest {
            internal readonly string Name;
            internal readonly string Contents;
            internal WriteRequest(string name, string contents) { Name = name; Contents = contents; }
        }

        static readonly object Gate = new object();
        /// <summary>
        /// Filled by WriteText under Gate and drained only by the worker; Wake signals the worker
        /// when new items arrive.
        /// </summary>
        static readonly ConcurrentQueue<WriteRequest> Queue = new ConcurrentQueue<WriteRequest>();
        static readonly AutoResetEvent Wake = new AutoResetEvent(false);
        static ManualLogSource _log;
        static Thread _worker;
        static volatile bool _stopping;
        static string _sessionDirectory;
        static int _maximumSessions;
        static int _maximumOperationReports;

        public static string SessionDirectory { get { lock (Gate) return _sessionDirectory; } }

        /// <summary>
        /// A second call while the worker exists returns without changing anything, so the limits
        /// from the first call stay in force. After Shutdown clears the worker, a new call starts a
        /// new session folder. Folder creation here is not caught, so a failure propagates to the
        /// caller.
        /// </summary>
        internal static void Initialize(ManualLogSource log, int maximumSessions, int maximumOperationReports) {
            lock (Gate) {
                if (_worker != null) return;
                _log = log;
                _maximumSessions = Math.Max(1, Math.Min(64, maximumSessions));
                _maximumOperationReports = Math.Max(1, Math.Min(10000, maximumOperationReports));
                string profile = ProfileDirectory();
                string profileDirectory = Path.Combine(ApplicationRoot(), "profiles", ProfileIdentity(profile));
                Directory.CreateDirectory(profileDirectory);
                MigrateLegacy(profile, profileDirectory);
                // A UTC timestamp to the millisecond plus eight hex characters of a new GUID, so
                // two sessions started in the same millisecond still get distinct folders.
                string name = "session-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture) + "-"
                    + Guid.NewGuid().ToString("N").Substring(0, 8);
                _sessionDirectory = Path.Combine(profileDirectory, name);
                Directory.CreateDirectory(_sessionDirectory);
                ApplyRetention(profileDirectory);
                _stopping = false;
                _worker = new Thread(WorkerLoop);
                _worker.IsBackground = true;
                _worker.Name = "Torrinor-DiagnosticStorage";
                _worker.Start();
                if (_log != null) _log.LogInfo("Torrinor diagnostics stored outside the profile at: " + _sessionDirectory);
            }
        }

        public static void WriteText(string fileName, string contents) {
            if (string.IsNullOrWhiteSpace(fileName) || contents == null) return;
            // Names with a directory part are rejected, not stripped: for a/b.json GetFileName
            // gives b.json, which differs from the input, so nothing is queued.
            string safe = Path.GetFileName(fileName);
            if (!string.Equals(safe, fileName, StringComparison.Ordinal) || safe.Length == 0) return;
            // Shutdown sets _stopping under the same lock, so a request is either queued before
            // stopping begins, and then written by the final drain, or it is refused.
            lock (Gate) {
                if (_worker == null || _stopping || string.IsNullOrEmpty(_sessionDirectory)) return;
                Queue.Enqueue(new WriteRequest(safe, contents));
            }
            Wake.Set();
        }

        public static string ReadText(string fileName) {
            // Reads straight from disk, not through the queue, so a request still waiting to be
            // written is not yet visible. Any read failure yields null.
            if (string.IsNullOrWhiteSpace(fileName) || Path.GetFileName(fileName) != fileName) return null;
            string path;
            lock (Gate) {
                if (string.IsNullOrEmpty(_sessionDirectory)) return null;
                path = Path.Combine(_sessionDirectory, fileName);
            }
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch { return null; }
        }

        internal static void Shutdown() {
            Thread worker;
            lock (Gate) {
                worker = _worker;
                if (worker == null) return;
                _stopping = true;
            }
            Wake.Set();
            // The wait is capped at 2000 ms, and after it the reference is cleared whether or not
            // the worker has finished. Because the worker is a background thread, it does not keep
            // the process alive. If the worker itself calls Shutdown, the join is skipped, since a
            // thread cannot wait for its own end.
            if (worker != Thread.CurrentThread) worker.Join(2000);
            lock (Gate) _worker = null;
        }

        static void WorkerLoop() {
            while (true) {
                WriteRequest request;
                while (Queue.TryDequeue(out request)) WriteOne(request);
                // Exits only when stopping and the queue is empty, so requests accepted before
                // Shutdown are still written.
                if (_stopping && Queue.IsEmpty) return;
                // The short timeout covers a rare queue/request ordering race and keeps shutdown responsive.
                Wake.WaitOne(250);
            }
        }

        static void WriteOne(WriteRequest request) {
            try {
                string sessionDirectory;
                lock (Gate) sessionDirectory = _sessionDirectory;
                if (string.IsNullOrEmpty(sessionDirectory)) return;
                Directory.CreateDirectory(sessionDirectory);
                string path = Path.Combine(sessionDirectory, request.Name);
                // The final name never holds a partly written report: readers see the old file, no
                // file, or the complete new one. UTF8Encoding(false) writes no byte-order mark.
                string temporaryPath = path + ".writing-" + Guid.NewGuid().ToString("N");
                File.WriteAllText(temporaryPath, request.Contents, new UTF8Encoding(false));
                // File.Move does not overwrite an existing file, so a report with the same name is
                // deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temporaryPath, path);
                if (_log != null) _log.LogInfo("Wrote diagnostic report: " + path);
                // Only operation reports trigger pruning; other files are never counted against
                // the report limit.
                if (request.Name.StartsWith("operation-", StringComparison.OrdinalIgnoreCase)) ApplyOperationRetention(sessionDirectory);
            } catch (Exception ex) {
                if (_log != null) _log.LogError("Could not write diagnostic report " + request.Name + ": " + ex);
            }
        }

        /// <summary>
        /// Copies every file in the two legacy folders, subfolders included, flat into one
        /// migrated-&lt;UTC timestamp&gt; folder. A source file is deleted only after its copy
        /// exists with the same length. If a name is already taken, the current moved count is
        /// appended, so a second report.json after one earlier move becomes report-1.json. A
        /// failure on one file is logged and the rest continue.
        /// </summary>
        static void MigrateLegacy(string profile, string profileDirectory) {
            string[] legacy = {
                Path.Combine(profile, "BepInEx", "diagnostics", "foundation.torrinor.heimordination"),
                Path.Combine(profile, "BepInEx", "diagnostics", "foundation.torrinor.heimordination.superviking")
            };
            string[] files = legacy.Where(Directory.Exists)
                .SelectMany(path => Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                .ToArray();
            if (files.Length == 0) return;
            string targetRoot = Path.Combine(profileDirectory, "migrated-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(targetRoot);
            int moved = 0;
            foreach (string file in files) {
                try {
                    string suffix = Path.GetFileName(file);
                    string target = Path.Combine(targetRoot, suffix);
                    if (File.Exists(target)) target = Path.Combine(targetRoot, Path.GetFileNameWithoutExtension(suffix) + "-" + moved + Path.GetExtension(suffix));
                    File.Copy(file, target);
                    if (File.Exists(target) && new FileInfo(target).Length == new FileInfo(file).Length) {
                        File.Delete(file);
                        moved++;
                    }
                } catch (Exception ex) { if (_log != null) _log.LogWarning("Could not migrate Torrinor diagnostic " + file + ": " + ex.Message); }
            }
            foreach (string legacyFolder in legacy) {
                try {
                    // A legacy folder is removed once no file is left in it or its subfolders.
                    // Folders that still hold files are kept.
                    if (Directory.Exists(legacyFolder) && !Directory.EnumerateFiles(legacyFolder, "*", SearchOption.AllDirectories).Any())
                        Directory.Delete(legacyFolder, true);
                } catch { }
            }
            if (_log != null) _log.LogInfo("Migrated " + moved + " Torrinor diagnostic files from the profile into " + targetRoot + ".");
        }

        /// <summary>
        /// Every subfolder of the profile folder counts as a session, migrated folders included.
        /// Folders are kept newest first by last write time up to the limit, and the rest are
        /// deleted with their contents. The current session then has its operation reports pruned.
        /// </summary>
        static void ApplyRetention(string profileDirectory) {
            try {
                var sessions = new DirectoryInfo(profileDirectory).GetDirectories().OrderByDescending(item => item.LastWriteTimeUtc).ToArray();
                foreach (var stale in sessions.Skip(_maximumSessions)) {
                    try { stale.Delete(true); }
                    catch (Exception ex) { if (_log != null) _log.LogWarning("Could not prune diagnostic session " + stale.FullName + ": " + ex.Message); }
                }
                var current = sessions.FirstOrDefault(item => item.FullName == _sessionDirectory);
                if (current != null) ApplyOperationRetention(current.FullName);
            } catch (Exception ex) { if (_log != null) _log.LogWarning("Could not apply diagnostic session retention: " + ex.Message); }
        }

        /// <summary>
        /// Failures here are ignored; a report that cannot be deleted stays until a later pass.
        /// </summary>
        static void ApplyOperationRetention(string directory) {
            try {
                var reports = new DirectoryInfo(directory).GetFiles("operation-*.json").OrderByDescending(item => item.LastWriteTimeUtc).ToArray();
                foreach (var stale in reports.Skip(_maximumOperationReports)) { try { stale.Delete(); } catch { } }
            } catch { }
        }

        /// <summary>
        /// BepInEx's config path normally sits at &lt;profile&gt;/BepInEx/config, so its
        /// grandparent is the profile root. A path too short to have a grandparent is used as it
        /// is.
        /// </summary>
        static string ProfileDirectory() {
            string configPath = Path.GetFullPath(Paths.ConfigPath);
            var config = new DirectoryInfo(configPath);
            if (config.Parent == null || config.Parent.Parent == null) return configPath;
            return config.Parent.Parent.FullName;
        }

        /// <summary>
        /// Falls back from local to roaming application data and then to the temp folder, and
        /// appends Torrinor/Heimordination to whichever folder it finds.
        /// </summary>
        static string ApplicationRoot() {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(root))
                root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Path.GetTempPath(), "Torrinor");
            return Path.Combine(root, "Torrinor", "Heimordination");
        }

        /// <summary>
        /// Trimming trailing separators and upper-casing first makes paths that differ only in case
        /// or a trailing slash map to the same folder. The result is the first 20 lower-case hex
        /// characters of the SHA-256 hash, i.e. its first 10 bytes.
        /// </summary>
        static string ProfileIdentity(string profile) {
            using (SHA256 sha = SHA256.Create()) {
                string normalized = profile.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                return BitConverter.ToString(hash).Replace("-", string.Empty).Substring(0, 20).ToLowerInvariant();
            }
        }
    }
}
