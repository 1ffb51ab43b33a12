using OpenQA.Selenium;
using OpenQA.Selenium.Support.UI;
using System.Net.Http;


namespace NotificationSender
{
    public class WhatsAppMessageDto
    {
        public string Phone { get; set; }
        public string Message { get; set; }
    }
}
