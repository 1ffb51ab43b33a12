/*
 * Receives WhatsApp notification jobs from a SignalR hub, holds them in a static in-memory queue
 * of at most 5000 jobs mirrored to a JSON file, and sends them through WhatsAppSeleniumSender on a
 * background worker thread. Start restores the file into the queue, starts the worker, connects to
 * the hub and arms a 30-second timer that reconnects and checks the browser. Hub Notify messages
 * only enqueue. The worker takes random-sized batches and sends each job with retries and random
 * pauses, rewriting the file after each successful send so the file holds the queue plus the
 * unsent rest of the batch.
 */
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Configuration;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;

namespace NotificationSender
{
    public class FeeSignalRListener
    {
        // ------------------------------------------------------------
        // Batch Size from Config file
        // ------------------------------------------------------------     
        private int _batchSize = int.Parse(ConfigurationManager.AppSettings["BatchSize"]);

        /// <summary>
        /// Random.Next treats the maximum as exclusive: with 5 and 10, each pause after a sent
        /// message lasts 5 to 9 seconds. The maximum must not be below the minimum.
        /// </summary>
        private int minMsgDelay = int.Parse(ConfigurationManager.AppSettings["MinMessageDelaySec"]);
        private int maxMsgDelay = int.Parse(ConfigurationManager.AppSettings["MaxMessageDelaySec"]);
        /// <summary>
        /// The same rule applies to the pause after each non-empty batch.
        /// </summary>
        private int minBatchDelay = int.Parse(ConfigurationManager.AppSettings["MinBatchDelaySec"]);
        private int maxBatchDelay = int.Parse(ConfigurationManager.AppSettings["MaxBatchDelaySec"]);

        private bool enableBatchRefresh = bool.Parse(ConfigurationManager.AppSettings["EnableBatchRefresh"]);
        private int refreshDelay = int.Parse(ConfigurationManager.AppSettings["BatchRefreshDelaySec"]);

        // ------------------------------------------------------------
        // In-Memory Queue + Persistence
        // ------------------------------------------------------------
        private static readonly BlockingCollection<WhatsappNotificationJob> _queue
            = new BlockingCollection<WhatsappNotificationJob>(5000);
        /// <summary>
        /// Rebuilt by each connection attempt; the previous connection is stopped and disposed
        /// first.
        /// </summary>
        private HubConnection _conn;
        private IHubProxy _hub;
        private Timer _reconnectTimer;
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Serializes connection attempts between Start and timer callbacks, which can overlap.
        /// </summary>
        private readonly object _reconnectLock = new object();
        /// <summary>
        /// Cleared by CleanupConnection and by a failed ping, and set only after Register succeeds.
        /// The timer reconnects while it is false.
        /// </summary>
        private volatile bool _isConnected;
        /// <summary>
        /// Starts at MinValue, so the first throttled save always writes.
        /// </summary>
        private DateTime _lastPersist = DateTime.MinValue;
        private volatile List<WhatsappNotificationJob> _unsentBatch = new List<WhatsappNotificationJob>(); // taken from the queue, not yet sent: kept in the store

        /// <summary>
        /// Written by the worker and by the hub callbacks, but read only in the worker's status
        /// line.
        /// </summary>
        private volatile bool _isLeader;
        private Thread _workerThread;
        private bool _workerStarted;


        // ========================================================
        // START
        // ========================================================
        public void Start()
        {
            LogInfo("=========================================");
            LogInfo("🚀 FeeSignalRListener starting...");
            LogInfo("=========================================");

            // 🔥 ONLY restore queue (no re-persist at startup)
            LoadQueueFromDisk();

            // The worker starts before the connection attempt, so restored jobs go out even while
            // the hub is unreachable.
            StartWorker();

            // Blocks for up to three attempts, waiting 5, 10 and 15 seconds after each failure.
            // Failures are logged, not thrown, so Start carries on when the hub is down.
            ConnectWithRetry();

            // First fires 30 seconds after Start, then every 30 seconds on a thread-pool thread. A
            // slow callback does not delay the next one, so callbacks can overlap.
            _reconnectTimer = new Timer(
                CheckConnection,
                null,
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30)
            );

            LogInfo("=========================================");
            LogInfo("✅ FeeSignalRListener initialized");
            LogInfo("=========================================");
        }

        // ========================================================
        // LOAD QUEUE
        // ========================================================
        private void LoadQueueFromDisk()
        {
            var jobs = PersistentQueueStore.Load();

            // TryAdd returns false at once when the queue already holds 5000 jobs, so extra stored
            // jobs are dropped. The logged count is of jobs read, not jobs added.
            foreach (var job in jobs)
                _queue.TryAdd(job);

            LogInfo("Loaded " + jobs.Count + " jobs from disk");
        }

        // ========================================================
        // WORKER
        // ========================================================
        private void StartWorker()
        {
            if (_workerStarted)
                return;

            _workerStarted = true;

            _workerThread = new Thread(() =>
            {
                LogInfo("========================================");
                LogInfo("Worker started");
                LogInfo("========================================");

                var rnd = new Random();

                // ✅ Always leader - process messages regardless of connection status
                _isLeader = true;
                LogInfo("✅ Worker initialized as leader - ready to process messages");

                var lastHealthCheck = DateTime.Now;
                var loopCounter = 0;

                while (!_cts.IsCancellationRequested)
                {
                    try
                    {
                        loopCounter++;

                        // 🔥 BACKEND RUNNING INDICATOR - Logs every 5 minutes that worker is alive
                        if ((DateTime.Now - lastHealthCheck).TotalMinutes >= 5)
                        {
                            LogInfo($"[Worker Status] Loop#{loopCounter} | Queue:{_queue.Count} | Leader:{_isLeader} | Connected:{_isConnected}");
                            lastHealthCheck = DateTime.Now;
                        }

                        if (_cts.IsCancellationRequested)
                            break;

                        // With a BatchSize of 20, for example, a batch holds 12 to 19 jobs.
                        int batchSize = rnd.Next(12, _batchSize);

                        // Each TryTake waits up to 100 ms, so pulling stops when the batch is full
                        // or the queue stays empty for 100 ms. The pulled jobs are then ordered by
                        // Priority enum value and, among Regular jobs, by CreatedAt. Other
                        // priorities tie and keep their pulled order, because OrderBy is stable.
                        var temp = new List<WhatsappNotificationJob>();

                        // 🔥 PULL UP TO BATCH SIZE
                        while (temp.Count < batchSize &&
                               _queue.TryTake(out var job, TimeSpan.FromMilliseconds(100)))
                        {
                            temp.Add(job);
                        }

                        // 🔥 SORT BY PRIORITY (HIGH FIRST, REGULAR BY CREATION TIME)
                        var batch = temp
                            .OrderBy(j => j.Priority)
                            .ThenBy(j => j.Priority == MessagePriority.Regular ? j.CreatedAt : DateTime.MinValue)
                            .Take(batchSize)
                            .ToList();
                        // These jobs have left the queue, and every save writes the queue plus
                        // this list, so the batch must be tracked here from now on.
                        _unsentBatch = batch;

                        // 🔥 PUT BACK EXTRA ITEMS
                        for (int i = batchSize; i < temp.Count; i++)
                        {
                            _queue.TryAdd(temp[i]);
                        }

                        // 🔥 NO BATCH → WAIT
                        if (batch.Count == 0)
                        {
                            // An empty pass costs about 100 ms in TryTake plus this 2-second
                            // sleep, so 30 passes take roughly a minute.
                            if (loopCounter % 30 == 0) // Log every 30 loops (1 minute)
                                LogInfo($"No messages in queue. Waiting... (Queue size: {_queue.Count})");
                            Thread.Sleep(2000);
                            continue;
                        }

                        LogInfo($"✅ Processing batch of {batch.Count} messages");

                        // ---------------- SEND LOOP ----------------
                        foreach (var job in batch)
                        {
                            if (_cts.IsCancellationRequested)
                                break;

                            try
                            {
                                var priorityLabel = job.Priority == MessagePriority.HighPriority ? "🔴 HIGH" : "📋 REGULAR";
                                LogInfo($"[Message #{loopCounter}] {priorityLabel} Sending WhatsApp to {job.Phone}");

                                SendFeeReceiptWhatsApp(job);
                                // Shrinks the unsent list to the jobs after this one before the
                                // save below. IndexOf matches by Equals: in a batch of 4, sending
                                // the second job leaves the last 2 in the store.
                                _unsentBatch = batch.Skip(batch.IndexOf(job) + 1).ToList();

                                // ✅ PERSIST AFTER EVERY SEND
                                PersistentQueueStore.Save(_queue.Concat(_unsentBatch).ToList()); // not throttled: a sent job must leave the store

                                LogInfo($"[Message #{loopCounter}] ✅ Sent successfully");

                                var delay = TimeSpan.FromSeconds(
                                    rnd.Next(minMsgDelay, maxMsgDelay)
                                );

                                Thread.Sleep(delay);
                            }
                            catch (Exception ex) when (!(ex is ThreadAbortException)) // a stop aborts the thread: that is no send failure
                            {
                                // The job has already failed three attempts inside
                                // SendFeeReceiptWhatsApp. It goes back on the queue, is not added
                                // if the queue is full, and can come round again with no retry
                                // limit.
                                LogError($"[Message #{loopCounter}] Send failed for {job.Phone}", ex);

                                // ✅ Re-queue failed message for retry
                                // ✅ Preserve priority - DON'T downgrade HighPriority to Regular
                                _queue.TryAdd(job);
                                _unsentBatch = batch.Skip(batch.IndexOf(job) + 1).ToList();
                                // Throttled to one write per 5 seconds; the unthrottled save after
                                // the next success also picks up the re-queued job.
                                PersistQueue();

                                // ✅ Trigger browser health check on send failure
                                LogInfo("Triggering browser health check after send failure...");
                                try
                                {
                                    WhatsAppSeleniumSender.HealthCheck();
                                    // The new sender is not kept. It is created only when no
                                    // browser is reported as initialized after the health check.
                                    if (!WhatsAppSeleniumSender.IsInitialized())
                                    {
                                        LogWarning("Browser is not initialized, attempting reinit...");
                                        new WhatsAppSeleniumSender();
                                        LogInfo("✅ Browser reinitialized after send failure");
                                    }
                                }
                                catch (Exception healthEx)
                                {
                                    LogError("Failed to reinitialize browser", healthEx);
                                }
                            }
                        }

                        // ---------------- BATCH DELAY ----------------
                        var batchDelay = TimeSpan.FromSeconds(
                            rnd.Next(minBatchDelay, maxBatchDelay)
                        );

                        // This sleep also runs after a cancellation break, so after Stop the
                        // worker can sleep up to the maximum batch delay before leaving the loop.
                        Thread.Sleep(batchDelay);
                    }
                    catch (Exception ex) when (!(ex is ThreadAbortException))
                    {
                        LogError("Worker loop error", ex);
                        // Pauses so that a repeating error, such as an invalid BatchSize, does not
                        // spin the loop.
                        Thread.Sleep(5000);
                    }
                }

                LogInfo("========================================");
                LogInfo("Worker stopped");
                LogInfo("========================================");
            });

            // As a background thread it does not keep the process alive, and Stop does not wait
            // for it.
            _workerThread.IsBackground = true;
            _workerThread.Start();
        }

        // ========================================================
        // CONNECTION
        // ========================================================

        private void ConnectWithRetry(int maxRetries = 3)
        {
            int retryCount = 0;

            string url = ConfigurationManager.AppSettings["SignalR.Url"];
            string clientId = ConfigurationManager.AppSettings["ClientId"];
            string token = ConfigurationManager.AppSettings["SignalR.Token"];

            while (retryCount < maxRetries)
            {
                try
                {
                    // Held for the whole attempt, including the blocking Start and Register waits,
                    // so a concurrent attempt from a timer callback waits instead of tearing this
                    // connection down midway.
                    lock (_reconnectLock)
                    {
                        CleanupConnection();

                        _conn = new HubConnection(url);
                        _hub = _conn.CreateHubProxy("WhatsAppNotificationHub");

                        // result is dynamic, so a reply without an isLeader member fails at run
                        // time inside the handler, not here.
                        _hub.On<dynamic>("onRegistered", result =>
                        {
                            _isLeader = result.isLeader;
                            LogInfo("Registered | IsLeader=" + _isLeader);
                        });

                        _hub.On("onLeaderPromoted", () =>
                        {
                            _isLeader = true;
                            LogInfo("Promoted to LEADER");
                        });


                        // 🔥 Just enqueue, NEVER process here
                        _hub.On<WhatsappNotificationJob>("Notify", job =>
                        {
                            // Runs on a SignalR thread. When the queue already holds 5000 jobs,
                            // TryAdd returns false and the job is neither stored nor logged. The
                            // save is throttled, so a job arriving within 5 seconds of the last
                            // throttled save stays only in memory until a later save from here or
                            // from the worker.
                            if (_queue.TryAdd(job))
                            {
                                PersistQueue();
                                LogInfo("Job queued. Size=" + _queue.Count);
                            }
                        });

                        // Wait blocks this thread and wraps any failure in an AggregateException,
                        // which the catch below counts as a failed attempt.
                        _conn.Start().Wait();
                        _hub.Invoke("Register", clientId, token).Wait();

                        _isConnected = true;
                        LogInfo("SignalR connected");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    retryCount++;
                    LogError("Connect attempt " + retryCount + " failed", ex);
                    // Waits 5, then 10, then 15 seconds. The wait also follows the final failure,
                    // so three failed attempts take at least 30 seconds.
                    Thread.Sleep(TimeSpan.FromSeconds(5 * retryCount));
                }
            }

            // Reached without a connection only after the last attempt fails. _isConnected then
            // stays false, so the next timer tick tries again.
            if (retryCount >= maxRetries)
                LogError("Failed to connect SignalR", null);
        }


        private void CleanupConnection()
        {
            try
            {
                // The flags drop first, so the heartbeat treats the listener as disconnected even
                // if stopping the old connection throws.
                _isConnected = false;
                _isLeader = false;

                try
                {
                    _conn?.Stop();
                    _conn?.Dispose();
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Timer callback. It reconnects when the flag is down; otherwise it pings the hub and
        /// reconnects if the ping throws. It then checks the browser and resets it on failure.
        /// Nothing escapes, because an unhandled exception on a timer thread would end the process.
        /// </summary>
        private void CheckConnection(object state)
        {
            try
            {
                // Check 1: SignalR Connection Status
                if (!_isConnected)
                {
                    LogWarning("SignalR disconnected, attempting reconnect...");
                    ConnectWithRetry();
                }
                else
                {
                    // ✅ Persistent healthcheck - verify connection is actually alive
                    try
                    {
                        // Waits at most 5 seconds for the reply; an exception from the call or the
                        // wait triggers the reconnect below.
                        _hub?.Invoke("Ping")?.Wait(TimeSpan.FromSeconds(5));
                        LogInfo("[Heartbeat] ✅ SignalR connection verified");
                    }
                    catch (Exception)
                    {
                        LogWarning("[Heartbeat] Connection test failed, forcing reconnect");
                        _isConnected = false;
                        ConnectWithRetry();
                    }
                }

                // ✅ Browser/Selenium Health Check
                // This ensures WhatsApp Web is always alive by calling health check
                try
                {
                    // Runs on every tick, so the browser is checked even while SignalR is down.
                    WhatsAppSeleniumSender.HealthCheck();
                    LogInfo("[Heartbeat] ✅ Browser health verified");
                }
                catch (Exception)
                {
                    LogWarning("[Heartbeat] Browser health check failed");
                    // Reset browser if it's crashed or unresponsive
                    try
                    {
                        WhatsAppSeleniumSender.ResetBrowser();
                        LogInfo("[Heartbeat] ✅ Browser reinitialized");
                    }
                    catch (Exception resetEx)
                    {
                        LogError("[Heartbeat] Failed to reinitialize browser", resetEx);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("Heartbeat check failed", ex);
            }
        }

        public void Stop()
        {
            // The worker sees cancellation only at its next check, so it may still be sending or
            // sleeping when Stop returns. The queue file is not rewritten here; the worker's saves
            // keep it current.
            _cts.Cancel();
            _reconnectTimer?.Dispose();
            CleanupConnection();
            LogInfo("Listener stopped");
        }

        // ========================================================
        // SEND
        // ========================================================

        static void SendFeeReceiptWhatsApp(WhatsappNotificationJob job)
        {
            // Up to three attempts, each with a new sender. A browser that fails the pre-check is
            // reset first, and a reset that throws counts as a failed attempt.
            WhatsAppSeleniumSender sender = null;
            int retryCount = 0;

            while (retryCount < 3)
            {
                try
                {
                    // ✅ Check browser health before creating sender
                    try
                    {
                        WhatsAppSeleniumSender.HealthCheck();
                    }
                    catch (Exception ex) when (!(ex is ThreadAbortException))
                    {
                        LogWarning("Browser health check failed, attempting reset");
                        WhatsAppSeleniumSender.ResetBrowser();
                    }

                    // Create sender and send message
                    sender = new WhatsAppSeleniumSender();
                    sender.Send(job.Phone, job.Message);

                    // Success - exit retry loop
                    break;
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    retryCount++;
                    LogError($"SendFeeReceiptWhatsApp attempt {retryCount}/3 failed for {job.Phone}", ex);

                    sender?.Dispose();
                    sender = null;

                    if (retryCount >= 3)
                    {
                        // After 3 retries, reset browser and throw
                        try
                        {
                            LogWarning("Max retries exceeded, attempting full browser reset...");
                            WhatsAppSeleniumSender.ResetBrowser();
                            LogInfo("Browser reset completed");
                        }
                        catch (Exception resetEx)
                        {
                            LogError("Failed to reset browser after max retries", resetEx);
                        }

                        // Rethrows the last send error even when the reset succeeded, so the
                        // worker's catch re-queues the job.
                        throw;
                    }

                    // Backoff before retry
                    int backoffSeconds = (int)Math.Pow(2, retryCount); // 2, 4 seconds
                    // After the third failure there is no wait, because the rethrow above ends the
                    // loop first.
                    LogInfo($"Waiting {backoffSeconds}s before retry {retryCount + 1}...");
                    Thread.Sleep(backoffSeconds * 1000);
                }
            }
        }

        // ========================================================
        // PERSIST
        // ========================================================
        private void PersistQueue()
        {
            // At most one write per 5 seconds: with saves requested at 0, 3 and 6 seconds, only
            // the first and the last write. _lastPersist is set only here, so the worker's
            // unthrottled saves do not reset the window.
            if ((DateTime.Now - _lastPersist).TotalSeconds < 5)
                return;

            // Includes the unsent rest of the current batch, so jobs taken but not yet sent are
            // still on disk if the process stops.
            PersistentQueueStore.Save(_queue.Concat(_unsentBatch).ToList());
            _lastPersist = DateTime.Now;
        }

        // ========================================================
        // LOG
        // ========================================================
        private static void LogInfo(string m) => Log("INFO", m);
        private static void LogWarning(string m) => Log("WARN", m);
        private static void LogError(string m, Exception e) => Log("ERROR", m, e);

        /// <summary>
        /// Follows the same scheme as the engine log but writes its own
        /// FeeSignalRListener_yyyyMMdd.log file. The full exception text, inner exceptions
        /// included, is appended, and logging failures are swallowed.
        /// </summary>
        private static void Log(string lvl, string msg, Exception ex = null)
        {
            try
            {
                string dir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                System.IO.Directory.CreateDirectory(dir);

                var file = System.IO.Path.Combine(dir, "FeeSignalRListener_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                System.IO.File.AppendAllText(file,
                    "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] [" + lvl + "] " + msg +
                    (ex != null ? Environment.NewLine + ex : "") +
                    Environment.NewLine + Environment.NewLine);
            }
            catch { }
        }
    }

    /// <summary>
    /// Keeps the job list in one JSON file under a QueueStore folder beside the application. Reads
    /// and writes are serialized by a single lock, which covers threads in this process only.
    /// </summary>
    public static class PersistentQueueStore
    {
        private static readonly object _fileLock = new object();
        private static readonly string _dir;
        private static readonly string _file;

        /// <summary>
        /// Runs once before first use. If creating the folder throws, the type cannot be used for
        /// the rest of the process.
        /// </summary>
        static PersistentQueueStore()
        {
            _dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QueueStore");
            _file = Path.Combine(_dir, "whatsapp_queue.json");
            Directory.CreateDirectory(_dir);
        }

        public static void Save(List<WhatsappNotificationJob> jobs)
        {
            lock (_fileLock)
            {
                // Uses the same ordering as the worker's batch sort: Priority enum value, then
                // CreatedAt for Regular jobs.
                var ordered = jobs
                    .OrderBy(j => j.Priority)
                    .ThenBy(j => j.Priority == MessagePriority.Regular ? j.CreatedAt : DateTime.MinValue)
                    .ToList();

                string json = JsonSerializer.Serialize(ordered);
                // Replaces the whole file, so the file mirrors the last list passed in.
                File.WriteAllText(_file, json);
            }
        }
        public static List<WhatsappNotificationJob> Load()
        {
            lock (_fileLock)
            {
                if (!File.Exists(_file))
                    return new List<WhatsappNotificationJob>();

                string json = File.ReadAllText(_file);

                // A file holding JSON null gives an empty list; malformed JSON throws a
                // JsonException to the caller.
                var jobs = JsonSerializer.Deserialize<List<WhatsappNotificationJob>>(json)
                           ?? new List<WhatsappNotificationJob>();

                // 🔥 Old stored data without timestamp
                foreach (var j in jobs.Where(j => j.CreatedAt == default))
                {
                    // Jobs without a timestamp get the load time, so they sort after Regular jobs
                    // stamped earlier.
                    j.CreatedAt = DateTime.Now;
                }

                // 🔥 HIGH FIRST, REGULAR BY CREATION TIME
                return jobs
                    .OrderBy(j => j.Priority)
                    .ThenBy(j => j.Priority == MessagePriority.Regular ? j.CreatedAt : DateTime.MinValue)
                    .ToList();
            }
        }

        /// <summary>
        /// Deletes the file under the same lock; a missing file is not an error.
        /// </summary>
        public static void Clear()
        {
            lock (_fileLock)
            {
                if (File.Exists(_file))
                    File.Delete(_file);
            }
        }
    }

}
