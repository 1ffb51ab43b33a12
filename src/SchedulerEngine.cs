/*
 * Polls once a minute and, for the Daily and then the Monthly notification type, fetches a job
 * list from the configured URL, sends each eligible job's message one at a time with a random
 * pause between sends, and appends the results to a dated log file. Tick blocks overlapping runs,
 * checks RunTracker before each run and records the period only when Run returns true. Run returns
 * true whenever the fetch and parse succeed, even if every single send failed. Both types run in
 * the same tick, so a due Monthly run waits until the Daily sends finish.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json;

namespace NotificationSender
{
    /// <summary>
    /// Daily and monthly notification runs, once per period across restarts (RunTracker)
    /// </summary>
    public class SchedulerEngine
    {
        /// <summary>
        /// Read when the engine is constructed, so a missing or non-numeric setting makes int.Parse
        /// throw and the object cannot be created.
        /// </summary>
        private int minMsgDelay = int.Parse(ConfigurationManager.AppSettings["MinMessageDelaySec"]);
        private int maxMsgDelay = int.Parse(ConfigurationManager.AppSettings["MaxMessageDelaySec"]);

        private Timer _timer;
        private int _running;
        private readonly Random _rnd = new Random();

        public void Start()
        {
            LogInfo("Scheduler starting...");
            // A due time of zero fires the first tick at once and then every minute on thread-pool
            // threads, so a long send loop can still be running when the next tick arrives.
            _timer = new Timer(Tick, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        public void Stop()
        {
            _timer?.Dispose();
            LogInfo("Scheduler stopped");
        }

        private void Tick(object state)
        {
            // Ticks never overlap
            if (Interlocked.Exchange(ref _running, 1) == 1)
                return;

            try
            {
                // The && short-circuits, so a period that is already recorded skips Run, and a
                // false return from a failed fetch leaves the period unrecorded so the next minute
                // retries it.
                if (!RunTracker.AlreadyRanToday("Daily") && Run("Daily"))
                    RunTracker.MarkDaily("Daily");

                if (!RunTracker.AlreadyRanThisMonth("Monthly") && Run("Monthly"))
                    RunTracker.MarkMonthly("Monthly");
            }
            catch (Exception ex)
            {
                LogError("Scheduler tick failed", ex);
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        private bool Run(string notificationType)
        {
            List<WhatsappNotificationJob> jobs;
            try
            {
                var url = $"{ConfigurationManager.AppSettings["Scheduler.Url"]}?clientId={Uri.EscapeDataString(ConfigurationManager.AppSettings["ClientId"])}&notificationType={notificationType}";
                using (var client = new HttpClient())
                {
                    // .Result blocks the timer thread, and a network or HTTP error surfaces as an
                    // AggregateException that the catch below turns into a false return.
                    jobs = JsonConvert.DeserializeObject<List<WhatsappNotificationJob>>(client.GetStringAsync(url).Result);
                }
            }
            catch (Exception ex)
            {
                LogError($"{notificationType} run: fetching notifications failed", ex);
                return false;
            }

            var eligible = jobs.Where(j => j.IsEligibleForSendNotification).ToList();
            LogInfo($"{notificationType} run: {eligible.Count} of {jobs.Count} notifications eligible");

            foreach (var job in eligible)
            {
                try
                {
                    new WhatsAppSeleniumSender().Send(job.Phone, job.Message);
                    LogInfo($"{notificationType} run: sent to {job.Phone}");
                }
                catch (Exception ex)
                {
                    LogError($"{notificationType} run: send failed for {job.Phone}", ex);
                }

                // Random.Next excludes its upper bound, so settings of 5 and 10 give pauses of 5
                // to 9 seconds. A minimum above the maximum throws, which ends the run inside
                // Tick's catch with the period left unrecorded. The pause also follows the last
                // job.
                Thread.Sleep(TimeSpan.FromSeconds(_rnd.Next(minMsgDelay, maxMsgDelay)));
            }

            LogInfo($"{notificationType} run completed");
            return true;
        }

        private static void LogInfo(string message)
        {
            Log("INFO", message);
        }

        private static void LogError(string message, Exception ex)
        {
            Log("ERROR", message, ex);
        }

        /// <summary>
        /// Every exception is swallowed, so a log write that fails cannot break a tick.
        /// </summary>
        private static void Log(string level, string message, Exception ex = null)
        {
            try
            {
                string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                Directory.CreateDirectory(logDir);
                string logFile = Path.Combine(logDir, $"SchedulerEngine_{DateTime.Now:yyyyMMdd}.log");

                string logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";
                if (ex != null)
                {
                    logLine += $"\nException: {ex.Message}\nStackTrace: {ex.StackTrace}";
                }
                logLine += "\n\n";

                File.AppendAllText(logFile, logLine);
            }
            catch { }
        }
    }
}
