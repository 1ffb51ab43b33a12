/*
 * Runs as a Windows service: ServiceBase.Run blocks while hosting NotificationService, whose
 * OnStart creates and starts an Engine and whose OnStop stops it if one was started.
 */
using System.ServiceProcess;

namespace NotificationSender
{
    public static class Program
    {
        public static void Main()
        {
            ServiceBase.Run(new NotificationService());
        }
    }

    public class NotificationService : ServiceBase
    {
        private Engine _engine;

        protected override void OnStart(string[] args)
        {
            _engine = new Engine();
            _engine.Start();
        }

        protected override void OnStop()
        {
            _engine?.Stop();
        }
    }
}
