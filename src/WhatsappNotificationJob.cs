/*
 * Defines the notification job shape exchanged with the backend, its priority levels, and a
 * file-backed tracker that remembers when a keyed task last ran so it is not repeated after a
 * restart. RunTracker keeps one stamp per key in a text file under the common application data
 * folder, writing yyyyMMdd for daily tasks and yyyyMM for monthly ones, and compares it with
 * today's date in the same format. All tracker reads and writes go through one in-process lock,
 * and I/O errors are logged to a daily file, not thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using OpenQA.Selenium;
using OpenQA.Selenium.Support.UI;
using OpenQA.Selenium.Interactions;
using System.Net.Http;
using System.Dynamic;
using OpenQA.Selenium.Chrome;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Path = System.IO.Path;
using System.Diagnostics.Eventing.Reader;

namespace NotificationSender
{
    public class WhatsappNotificationJob
    {
        // MUST MATCH BACKEND EXACTLY! (C# property names!)
        public long Id { get; set; }
        public string ClientId { get; set; }
        public string NotificationType { get; set; }

        public string Phone { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Defaults to false, so a job is not eligible unless the sender sets it.
        /// </summary>
        public bool IsEligibleForSendNotification { get; set; } = false;

        /// <summary>
        /// Defaults to Regular even though HighPriority is the enum's zero value.
        /// </summary>
        public MessagePriority Priority { get; set; } = MessagePriority.Regular;
        /// <summary>
        /// Local time at construction; a deserializer that sets the property replaces it.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    public enum MessagePriority
    {
        HighPriority,
        Regular
    }

    /// <summary>
    /// Tracks which notifications have been run to prevent duplicates after service restart
    /// </summary>
    public static class RunTracker
    {
        /// <summary>
        /// Set once in the static constructor; each key maps to a file named {key}.txt inside it.
        /// </summary>
        private static string trackingFolder;
        /// <summary>
        /// Serializes check and mark within this process only; another process can still write the
        /// same files.
        /// </summary>
        private static readonly object lockObject = new object();

        static RunTracker()
        {
            trackingFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Pelbelia",
                "NotificationService"
            );

            try
            {
                Directory.CreateDirectory(trackingFolder);
            }
            catch (Exception ex)
            {
                // If the folder cannot be created, later reads find no file and return null, and
                // writes fail and are logged.
                LogError("Failed to create tracking folder", ex);
            }
        }

        public static bool AlreadyRanToday(string key)
        {
            lock (lockObject)
            {
                var stored = Read(key);
                var today = DateTime.Today.ToString("yyyyMMdd");
                // Exact string match: a six-digit monthly stamp never equals the eight-digit daily
                // one, and a missing or unreadable file gives null, so the result is false and the
                // task may run again.
                return stored == today;
            }
        }

        public static bool AlreadyRanThisMonth(string key)
        {
            lock (lockObject)
            {
                var stored = Read(key);
                var thisMonth = DateTime.Today.ToString("yyyyMM");
                return stored == thisMonth;
            }
        }

        public static void MarkDaily(string key)
        {
            lock (lockObject)
            {
                // Overwrites the key's file, so daily and monthly marks for the same key replace
                // each other.
                Write(key, DateTime.Today.ToString("yyyyMMdd"));
            }
        }

        public static void MarkMonthly(string key)
        {
            lock (lockObject)
            {
                Write(key, DateTime.Today.ToString("yyyyMM"));
            }
        }

        private static string Read(string key)
        {
            try
            {
                var path = Path.Combine(trackingFolder, $"{key}.txt");
                if (File.Exists(path))
                    return File.ReadAllText(path).Trim();
            }
            catch (Exception ex)
            {
                LogError($"Failed to read tracking file for {key}", ex);
            }
            // Null both for a missing file and for a read error.
            return null;
        }

        private static void Write(string key, string value)
        {
            try
            {
                var path = Path.Combine(trackingFolder, $"{key}.txt");
                File.WriteAllText(path, value);
            }
            catch (Exception ex)
            {
                LogError($"Failed to write tracking file for {key}", ex);
            }
        }

        private static void LogError(string message, Exception ex)
        {
            try
            {
                var logDir = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Logs"
                );
                Directory.CreateDirectory(logDir);

                var logFile = Path.Combine(
                    logDir,
                    $"RunTracker_{DateTime.Now:yyyyMMdd}.log"
                );

                // ex may be null; the ?. operators then leave those lines empty.
                var logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ERROR: {message}\n{ex?.Message}\n{ex?.StackTrace}\n\n";
                File.AppendAllText(logFile, logEntry);
            }
            catch { }
        }
    }
}
