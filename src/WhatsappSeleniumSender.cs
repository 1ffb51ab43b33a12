/*
 * Drives a single Chrome session on WhatsApp Web to send messages. The first sender constructed
 * creates the browser, and every instance then shares that static driver under one lock. Send
 * opens the send URL with phone and text as query values, waits for the send button, clicks it and
 * waits for the button to disappear. HealthCheck, ResetBrowser and CloseBrowser manage the shared
 * session, and Dispose on any instance closes it for all of them; activity goes to a daily log
 * file.
 */
using OpenQA.Selenium;
using OpenQA.Selenium.Support.UI;
using System.Net.Http;
using System;
using System.Configuration;
using System.IO;
using System.Linq;


namespace NotificationSender
{
    public class WhatsAppMessageDto
    {
        public string Phone { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Sends WhatsApp messages through the one shared Chrome on WhatsApp Web
    /// </summary>
    public class WhatsAppSeleniumSender : IDisposable
    {
        /// <summary>
        /// Used both to find the button to click and to detect that the message has gone.
        /// </summary>
        private const string SendButton = "button[aria-label='Send']";
        private static readonly string _whatsAppUrl =
            (ConfigurationManager.AppSettings["WhatsApp.Url"] ?? "https://web.whatsapp.com").TrimEnd('/');
        private static readonly object _lock = new object();
        /// <summary>
        /// Shared by all instances; null until the first constructor or ResetBrowser, and null
        /// again after CloseBrowser.
        /// </summary>
        private static IWebDriver _driver;

        public WhatsAppSeleniumSender()
        {
            lock (_lock)
            {
                if (_driver == null)
                {
                    LogInfo("Opening browser...");
                    _driver = WebDriverFactory.CreateDriver();
                }
            }
        }

        /// <summary>
        /// Needs a live driver: after CloseBrowser or a failed HealthCheck, _driver is null until a
        /// new sender is constructed or ResetBrowser runs.
        /// </summary>
        public void Send(string phone, string message)
        {
            lock (_lock)
            {
                LogInfo($"Opening chat for {phone}");
                // Both values are percent-encoded, so a + in the phone and spaces or line breaks
                // in the text survive the URL.
                _driver.Navigate().GoToUrl($"{_whatsAppUrl}/send?phone={Uri.EscapeDataString(phone)}&text={Uri.EscapeDataString(message)}");

                // Each Until call polls until its condition returns a button or true, or throws
                // after its own 60 seconds; the same object serves both waits.
                var wait = new WebDriverWait(_driver, TimeSpan.FromSeconds(60));
                var button = wait.Until(d =>
                {
                    // Throwing inside the condition ends the wait at once with this exception
                    // instead of waiting out the timeout.
                    if (d.PageSource.Contains("Phone number shared via url is invalid."))
                        throw new InvalidOperationException($"Phone number shared via url is invalid: {phone}");
                    // FirstOrDefault returns null while the button is missing, which keeps the
                    // wait polling.
                    return d.FindElements(By.CssSelector(SendButton)).FirstOrDefault();
                });
                button.Click();

                // The page has taken the message once the send button is gone
                wait.Until(d => d.FindElements(By.CssSelector(SendButton)).Count == 0);
                LogInfo($"Message sent to {phone}");
            }
        }

        /// <summary>
        /// Closes the shared browser, ending it for every other instance too.
        /// </summary>
        public void Dispose()
        {
            CloseBrowser();
        }

        public static void HealthCheck()
        {
            lock (_lock)
            {
                if (_driver == null)
                    return;

                try
                {
                    // Reading WindowHandles is a round trip to the driver that throws if the
                    // browser or driver has died.
                    _ = _driver.WindowHandles;
                }
                catch (Exception ex)
                {
                    LogError("Browser is not responding", ex);
                    CloseBrowser();
                    // The session is already discarded, so the next constructor opens a new
                    // browser; the exception still reaches the caller.
                    throw;
                }
            }
        }

        public static bool IsInitialized()
        {
            // Reads without the lock, so the answer can change right after it returns.
            return _driver != null;
        }

        public static void ResetBrowser()
        {
            lock (_lock)
            {
                LogInfo("Resetting browser...");
                CloseBrowser();
                // Closes and recreates within one lock hold, so no Send runs against a half-reset
                // driver.
                _driver = WebDriverFactory.CreateDriver();
            }
        }

        public static void CloseBrowser()
        {
            lock (_lock)
            {
                try
                {
                    _driver?.Quit();
                }
                catch { }
                // Cleared even if Quit threw, so a dead session is never reused.
                _driver = null;
            }
        }

        private static void LogInfo(string message) => Log("INFO", message);
        private static void LogError(string message, Exception ex) => Log("ERROR", $"{message}: {ex.Message}\n{ex.StackTrace}\n");

        private static void Log(string level, string message)
        {
            try
            {
                var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                Directory.CreateDirectory(logDir);
                var logFile = Path.Combine(logDir, $"WhatsAppSeleniumSender_{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}\n");
            }
            catch { }
        }
    }
}
