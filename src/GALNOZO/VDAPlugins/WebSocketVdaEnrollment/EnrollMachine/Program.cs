/*
 * Entry point: a caller who is neither administrator nor system is reported as NotAdministrator
 * through EnrollWithToken.Exit, and the arguments go to EnrollWithToken.ExecuteAsync.
 */
using System.Threading.Tasks;

namespace Obrotro.WebSocketVdaEnrollment
{
    class Program
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        static async Task Main(string[] args)
        {
            if (!EnrollUtils.IsAdministratorOrSystem())
            {
                Logger.Error("The enrollment tool must be run as an administrator or as system.");
                EnrollWithToken.Exit(EnrollResult.NotAdministrator, "Run the enrollment tool as an administrator.");
            }

            await new EnrollWithToken().ExecuteAsync(args);
        }
    }
}
