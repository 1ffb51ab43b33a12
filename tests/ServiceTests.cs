/*
 * Runs the notification service's listener, scheduler, updater and sender against a local backend
 * on port 5080 that each test starts itself. A test posts jobs to the backend's notify or
 * scheduled path, reads what was delivered from its sent path, and looks for text in the service's
 * daily log files. The listener queue, the persisted job store, the run marks and the browser are
 * shared by the whole process. For that reason parallel runs are turned off, the constructor
 * empties that shared state, and Dispose stops everything a test started. Waits poll a condition
 * every half second up to a deadline.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NotificationSender.Tests
{
    // Each test runs the service's own classes with src/App.config against the backend stand-in (stubs/Backend).
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Token and ClientId come from the same app settings the service reads, so the backend
        /// checks the token the service sends and the jobs carry that client's id.
        /// </summary>
        private static readonly string Token = ConfigurationManager.AppSettings["SignalR.Token"];
        private static readonly string ClientId = ConfigurationManager.AppSettings["ClientId"];
        /// <summary>
        /// The service writes its Logs, Updates and Backups folders under this directory, and the
        /// tests read them back from here.
        /// </summary>
        private static readonly string Home = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Set only by the tests that need them; Dispose checks each for null before stopping it.
        /// </summary>
        private Backend.Program _backend;
        private FeeSignalRListener _listener;

        public ServiceTests()
        {
            // The queue is static: take out what an earlier test left
            var queue = (BlockingCollection<WhatsappNotificationJob>)typeof(FeeSignalRListener)
                .GetField("_queue", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // TryTake never blocks, so the loop ends as soon as the queue is empty.
            while (queue.TryTake(out _)) { }
            // Without this, the listener would reload jobs saved by an earlier test when it
            // starts.
            PersistentQueueStore.Clear();
            // Clears the Daily and Monthly marks so the scheduler treats this test's day as not
            // yet run.
            ForgetRuns();
        }

        public void Dispose()
        {
            if (_listener != null)
            {
                // The worker is joined for up to 60 s so that it cannot still be sending when the
                // next test starts its backend; the result of Join is not checked.
                _listener.Stop();
                Worker().Join(TimeSpan.FromSeconds(60));
            }
            // The scheduler test starts its first engine with no backend at all, hence the null
            // check.
            _backend?.Stop();
            // The browser is static, so it is closed here and every test starts with no browser.
            WhatsAppSeleniumSender.CloseBrowser();
            ForgetRuns();
        }

        [Fact]
        public void EngineStartsListenerSchedulerAndUpdaterAndStopsThem()
        {
            _backend = Backend.Program.Start("--token", Token);
            // Log length before the engine starts; Substring(logged) then looks only at text this
            // test produced.
            var logged = Log("UpdateManager").Length;
            var engine = new Engine();
            engine.Start();

            // The backend answers "1" while a listener is connected and "0" once none is, which is
            // what the check after Stop polls for.
            Assert.Equal("1", Call("notify", Job(1, "911000000001", "Fee received", MessagePriority.Regular)));
            WaitFor(() => Sent().Contains("911000000001|Fee received"), 60);
            // Both marks are set only after the engine's scheduler has run its daily and its
            // monthly pass.
            WaitFor(() => RunTracker.AlreadyRanToday("Daily") && RunTracker.AlreadyRanThisMonth("Monthly"), 30);
            Assert.Contains("No updates available", Log("UpdateManager").Substring(logged));

            engine.Stop();
            Assert.False(WhatsAppSeleniumSender.IsInitialized());
            // Polled for up to 10 s because the hub connection takes a moment to close after Stop.
            WaitFor(() => Call("notify", Job(2, "911000000002", "After stop", MessagePriority.Regular)) == "0", 10);
        }

        [Fact]
        public void ListenerQueuesAndPersistsANotifiedJobThatCannotBeSent()
        {
            StartListener();

            // WhatsApp Web refuses a phone without digits: Send throws, the job is re-queued and stays persisted
            Assert.Throws<InvalidOperationException>(() => new WhatsAppSeleniumSender().Send("no-phone", "Unsendable"));
            // The same job is then posted through the hub, so it goes through the worker rather
            // than a direct call.
            Assert.Equal("1", Call("notify", Job(3, "no-phone", "Unsendable", MessagePriority.HighPriority)));
            // The job is still in the store with its phone after the failed send.
            WaitFor(() => PersistentQueueStore.Load().Any(j => j.Id == 3 && j.Phone == "no-phone"), 60);
            Assert.DoesNotContain(Sent(), s => s.StartsWith("no-phone"));
        }

        [Fact]
        public void HeartbeatReconnectsToTheHubAndResetsADeadBrowser()
        {
            StartListener();
            // The listener's heartbeat is taken to fire about 30 s after it starts.
            var heartbeat = DateTime.Now.AddSeconds(30);
            var logged = Log("FeeSignalRListener").Length;
            // Constructing the sender opens the browser; killing every chromium process leaves the
            // sender holding a dead browser.
            new WhatsAppSeleniumSender();
            foreach (var chromium in Process.GetProcessesByName("chromium"))
                chromium.Kill();

            // The hub is gone when the heartbeat Pings, and back for the second connect attempt 5 s later
            _backend.Stop();
            // Sleeps until 2 s after the expected heartbeat, so the Ping has failed against the
            // stopped hub before the backend comes back.
            Thread.Sleep(heartbeat.AddSeconds(2) - DateTime.Now);
            _backend = Backend.Program.Start("--token", Token);

            WaitFor(() => Log("FeeSignalRListener").Substring(logged).Contains("[Heartbeat] ✅ Browser reinitialized"), 60);
            // Checked directly after the log line, so the reinitialized browser is also alive.
            WhatsAppSeleniumSender.HealthCheck();
            Assert.True(WhatsAppSeleniumSender.IsInitialized());
            // "1" shows the listener has rejoined the restarted hub.
            WaitFor(() => Call("notify", Job(4, "911000000004", "Back again", MessagePriority.Regular)) == "1", 30);
        }

        [Fact]
        public void WorkerSendsHighPriorityBeforeOlderRegularJobs()
        {
            StartListener();
            // Opens the browser before any job arrives, so the first send does not also wait for
            // startup.
            new WhatsAppSeleniumSender();

            Call("notify", Job(5, "911000000005", "First", MessagePriority.Regular));
            WaitFor(() => Sent().Length == 1, 60);
            // A sent job leaves the store at once, so a restart does not send it again
            WaitFor(() => !PersistentQueueStore.Load().Any(), 10);
            // Both arrive while the worker waits after its first batch
            Call("notify", Job(6, "911000000006", "Older regular", MessagePriority.Regular, DateTime.Now.AddHours(-1)));
            // Job 7 is posted after job 6, and job 6 claims to be an hour older, so the expected
            // order shows that priority outranks both arrival order and age.
            Call("notify", Job(7, "911000000007", "High", MessagePriority.HighPriority));
            WaitFor(() => Sent().Length == 3, 60);

            Assert.Equal(new[] { "911000000005|First", "911000000007|High", "911000000006|Older regular" }, Sent());
        }

        [Fact]
        public void JobsPersistedOnDiskAreSentAtStartInPriorityOrder()
        {
            // Written before the listener starts: job 8 is a day-old regular job and job 9 a new
            // high-priority one.
            PersistentQueueStore.Save(new[]
            {
                JsonConvert.DeserializeObject<WhatsappNotificationJob>(Job(8, "911000000008", "Regular", MessagePriority.Regular, DateTime.Now.AddDays(-1))),
                JsonConvert.DeserializeObject<WhatsappNotificationJob>(Job(9, "911000000009", "High", MessagePriority.HighPriority))
            }.ToList());

            StartListener();

            // Both go in one batch. The service stops after the first is sent: Mono aborts the worker in its delay
            WaitFor(() => !PersistentQueueStore.Load().Any(j => j.Id == 9), 60);
            _listener.Stop();
            Worker().Abort();
            // Join must succeed, showing the aborted worker really ends.
            Assert.True(Worker().Join(TimeSpan.FromSeconds(10)));
            // The store keeps the unsent job and not the sent one, so the next start sends each once
            Assert.Equal(new long[] { 8 }, PersistentQueueStore.Load().Select(j => j.Id));
            // A fresh listener reloads the store, which now holds only job 8.
            _listener = new FeeSignalRListener();
            _listener.Start();
            WaitFor(() => Sent().Length == 2, 60);
            // Job 9 appears once and job 8 once, across both runs.
            Assert.Equal(new[] { "911000000009|High", "911000000008|Regular" }, Sent());
        }

        [Fact]
        public void SchedulerSendsEligibleJobsOncePerDayAcrossRestarts()
        {
            // Without the backend the run stays unmarked, so a later tick tries again
            var scheduler = new SchedulerEngine();
            scheduler.Start();
            Thread.Sleep(3000);
            // Three seconds lets the scheduler tick at least once with no backend to reach.
            scheduler.Stop();
            Assert.False(RunTracker.AlreadyRanToday("Daily"));

            _backend = Backend.Program.Start("--token", Token);
            // Both jobs are of type Daily, but only job 10 is marked eligible.
            Call("scheduled", Job(10, "911000000010", "Daily reminder", MessagePriority.Regular, eligible: true, type: "Daily"));
            Call("scheduled", Job(11, "911000000011", "Not eligible", MessagePriority.Regular, eligible: false, type: "Daily"));

            var engine = new Engine();
            engine.Start();
            WaitFor(() => RunTracker.AlreadyRanToday("Daily"), 60);
            engine.Stop();
            Assert.Equal(new[] { "911000000010|Daily reminder" }, Sent());

            // A second engine on the same day finds the Daily mark on disk and sends nothing more
            // within 5 s.
            engine = new Engine();
            engine.Start();
            Thread.Sleep(5000);
            engine.Stop();
            Assert.Equal(new[] { "911000000010|Daily reminder" }, Sent());
        }

        [Fact]
        public void UpdateCheckReadsTheServersAnswer()
        {
            var zip = MakeZip();
            // The backend offers version 9.9.9 and serves this zip as the download.
            _backend = Backend.Program.Start("--token", Token, "--offer", "9.9.9", zip);

            var update = new UpdateManager().CheckForUpdates();
            Assert.Equal("9.9.9", update.NewVersion);
            Assert.Equal("http://localhost:5080/api/notification-service/download", update.DownloadUrl);
            Assert.Contains("9.9.9", update.ChangeLog);
            Assert.Equal(new FileInfo(zip).Length, update.FileSize);

            _backend.Stop();
            // Offering the service's own assembly version makes CheckForUpdates return null.
            _backend = Backend.Program.Start("--token", Token, "--offer", typeof(UpdateManager).Assembly.GetName().Version.ToString(), zip);
            Assert.Null(new UpdateManager().CheckForUpdates());
        }

        [Fact]
        public void UpdateCheckerDownloadsBacksUpAndRollsBackAFoundUpdate()
        {
            var zip = MakeZip();
            var updates = Path.Combine(Home, "Updates");
            var backups = Path.Combine(Home, "Backups");
            foreach (var dir in new[] { updates, backups }.Where(Directory.Exists))
                Directory.Delete(dir, true);
            // Six old backups plus the one the update makes give seven, which tests the pruning
            // down to five.
            for (int i = 0; i < 6; i++)
                Directory.CreateDirectory(Path.Combine(backups, $"backup_20000101_00000{i}"));
            _backend = Backend.Program.Start("--token", Token, "--offer", "9.9.9", zip);

            var logged = Log("UpdateManager").Length;
            new UpdateManager().StartUpdateChecker();

            WaitFor(() => Log("UpdateManager").Substring(logged).Contains("Rollback completed"), 30);
            // The downloaded file is byte for byte the offered zip.
            Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(Path.Combine(updates, "update_v9.9.9.zip")));
            // The new backup holds the executable; only the last 5 backups are kept
            var kept = Directory.GetDirectories(backups);
            Assert.Equal(5, kept.Length);
            // Only the backup the update just made holds the executable, so exactly one match is
            // expected.
            var newest = Assert.Single(kept, d => File.Exists(Path.Combine(d, "JalteZo.exe")));
            // There is no Windows shell here to extract the zip, so the update is rolled back from the newest backup
            Assert.Contains("Extraction failed - rolling back", Log("UpdateManager").Substring(logged));
            Assert.Contains("Restoring from: " + newest, Log("UpdateManager").Substring(logged));
        }

        private void StartListener()
        {
            // The backend starts first so that the listener has a hub to connect to.
            _backend = Backend.Program.Start("--token", Token);
            _listener = new FeeSignalRListener();
            _listener.Start();
        }

        private Thread Worker()
        {
            // Private field read by name; if it were renamed, GetField would return null and
            // GetValue would throw.
            return (Thread)typeof(FeeSignalRListener).GetField("_workerThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_listener);
        }

        private static string MakeZip()
        {
            // One entry, version.txt holding "9.9.9"; File.Delete does nothing when no earlier zip
            // exists.
            var zip = Path.Combine(Home, "offered_update.zip");
            File.Delete(zip);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("version.txt").Open()))
                writer.Write("9.9.9");
            return zip;
        }

        /// <summary>
        /// Defaults: CreatedAt is now, the job is not eligible, and its type is "Receipt".
        /// </summary>
        private static string Job(long id, string phone, string message, MessagePriority priority,
            DateTime? createdAt = null, bool eligible = false, string type = "Receipt")
        {
            return JsonConvert.SerializeObject(new WhatsappNotificationJob
            {
                Id = id, ClientId = ClientId, NotificationType = type, Phone = phone, Message = message,
                Priority = priority, CreatedAt = createdAt ?? DateTime.Now, IsEligibleForSendNotification = eligible
            });
        }

        /// <summary>
        /// With no body this is a GET; with a body, UploadString sends a POST.
        /// </summary>
        private static string Call(string path, string body = null)
        {
            using (var client = new WebClient())
                return body == null ? client.DownloadString("http://localhost:5080/" + path) : client.UploadString("http://localhost:5080/" + path, body);
        }

        private static string[] Sent()
        {
            // Each delivered message becomes "phone|text", kept in the order the backend lists
            // them.
            return JArray.Parse(Call("sent")).Select(s => $"{s["phone"]}|{s["text"]}").ToArray();
        }

        private static string Log(string name)
        {
            // One file per logger name per day, named with today's date as yyyyMMdd.
            var log = Path.Combine(Home, "Logs", $"{name}_{DateTime.Now:yyyyMMdd}.log");
            // A missing log counts as empty, so an offset taken from it is 0.
            if (!File.Exists(log))
                return "";
            // Share writing, or the service's own appends to the log would fail while a test reads it
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        private static void WaitFor(Func<bool> condition, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // The condition is checked every 500 ms until the deadline passes.
            while (!condition() && DateTime.Now < until)
                Thread.Sleep(500);
            // A final check, so a condition that turns true right at the deadline still passes.
            Assert.True(condition(), $"not within {seconds} s");
        }

        // RunTracker keeps its marks under CommonApplicationData
        private static void ForgetRuns()
        {
            // File.Delete does nothing when a mark file is not there.
            foreach (var key in new[] { "Daily", "Monthly" })
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Pelbelia", "NotificationService", key + ".txt"));
        }
    }
}
