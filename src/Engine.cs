/*
 * Starts the notification parts in a fixed order and stops them again: a SignalR listener, a
 * scheduler and an update checker. Only the scheduler is required. A listener or update-checker
 * failure is logged and its field set to null, while a scheduler failure is logged and rethrown to
 * the caller of Start. Stop stops the listener and the scheduler, then closes the shared WhatsApp
 * browser, logging each step to a daily file in a Logs folder beside the application.
 */
using System;
using System.IO;

namespace NotificationSender
{
    public class Engine
    {
        /// <summary>
        /// Null when construction or Start failed, which is why Stop uses null-conditional calls.
        /// </summary>
        private FeeSignalRListener _signalR;
        private SchedulerEngine _scheduler;
        private UpdateManager _updateManager;

        public void Start()
        {
            try
            {
                LogInfo("🚀 Engine starting...");

                // Initialize SignalR listener first
                try
                {
                    LogInfo("Initializing SignalR listener...");
                    // The listener parses its config settings in its field initializers, so a
                    // missing or malformed setting also lands in the catch below.
                    _signalR = new FeeSignalRListener();
                    _signalR.Start();
                    LogInfo("✅ SignalR listener started");
                }
                catch (Exception ex)
                {
                    LogError("⚠️ SignalR listener failed to start, continuing with scheduler only", ex);
                    _signalR = null;
                }

                // Initialize scheduler
                try
                {
                    LogInfo("Initializing scheduler...");
                    _scheduler = new SchedulerEngine();
                    _scheduler.Start();
                    LogInfo("✅ Scheduler started");
                }
                catch (Exception ex)
                {
                    LogError("❌ Scheduler failed to start - this is critical", ex);
                    // The rethrown exception reaches the outer catch, so a scheduler failure is
                    // logged twice, once here and once as an engine startup failure, before Start
                    // throws.
                    throw; // Re-throw as scheduler is critical
                }

                // Initialize update manager (non-critical)
                try
                {
                    LogInfo("Initializing UpdateManager...");
                    _updateManager = new UpdateManager();
                    _updateManager.StartUpdateChecker();
                }
                catch (Exception ex)
                {
                    LogError("⚠️ UpdateManager failed to start, continuing without auto-update", ex);
                    _updateManager = null;
                }

                LogInfo("✅ Engine started successfully");
            }
            catch (Exception ex)
            {
                LogError("Engine startup failed", ex);
                throw;
            }
        }

        /// <summary>
        /// An exception from any step skips the steps after it and is only logged, so Stop does not
        /// throw to its caller.
        /// </summary>
        public void Stop()
        {
            try
            {
                LogInfo("🛑 Engine stopping...");

                // This will safely clean up SignalR, timers and the browser
                _signalR?.Stop();
                _scheduler?.Stop();

                WhatsAppSeleniumSender.CloseBrowser();

                LogInfo("✅ Engine stopped");
            }
            catch (Exception ex)
            {
                LogError("Error during shutdown", ex);
            }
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
        /// Appends to a local-time file named Engine_yyyyMMdd.log and creates the folder on each
        /// call. The exception's message and stack trace follow on their own lines, and a blank
        /// line separates entries. Any logging error is swallowed, so logging cannot break startup
        /// or shutdown.
        /// </summary>
        private static void Log(string level, string message, Exception ex = null)
        {
            try
            {
                string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                Directory.CreateDirectory(logDir);
                string logFile = Path.Combine(logDir, $"Engine_{DateTime.Now:yyyyMMdd}.log");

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
