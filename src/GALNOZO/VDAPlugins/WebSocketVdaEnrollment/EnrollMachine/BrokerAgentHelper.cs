/*
 * Checks for and restarts the Windows service named brokeragent through ServiceController. The
 * enrollment flow calls IsBrokerAgentInstalled before doing any work and RestartBrokerAgent as its
 * last step, after the settings are written.
 */
using NLog;
using System;
using System.Linq;
using System.ServiceProcess;

namespace Obrotro.WebSocketVdaEnrollment
{
    class BrokerAgentHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        internal static bool IsBrokerAgentInstalled()
        {
            // Scans every installed service and matches the name case-insensitively. It returns
            // false when nothing matches instead of throwing.
            return (from s in ServiceController.GetServices()
                    where s.ServiceName.Equals("brokeragent", StringComparison.OrdinalIgnoreCase)
                    select s).Any();
        }

        internal static void RestartBrokerAgent()
        {
            logger.Info("RestartBrokerAgent - Restart BrokerAgent service...");

            using (var sc = new ServiceController("brokeragent"))
            {
                try
                {
                    if (sc.Status == ServiceControllerStatus.StartPending ||
                        sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                    }

                    // This wait runs even when Stop was not called, so an already stopped service
                    // passes at once. If Stopped here, or Running below, is not reached within a
                    // minute, WaitForStatus throws, and the catch logs and rethrows the exception.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));

                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                }
                catch (Exception exc)
                {
                    logger.Error(string.Format("RestartBrokerAgent - Exception {0}", exc));
                    throw;
                }
                logger.Info("RestartBrokerAgent - Restart BrokerAgent service completed!");
            }
        }
    }
}
