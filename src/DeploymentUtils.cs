/*
 * Reports a first run when the ClickOnce deployment says so; otherwise, including when not
 * network-deployed, the saved options flag decides.
 */
using System.Deployment.Application;

namespace SquareHeroes
{
    static class DeploymentUtils
    {
        public static bool GetIsFirstRun()
        {
            try
            {
                if (ApplicationDeployment.CurrentDeployment.IsFirstRun)
                    return true;
            }
            catch (InvalidDeploymentException)
            {
            }

            return GameStatus.Instance.Options.IsFirstRunEver;
        }
    }
}
