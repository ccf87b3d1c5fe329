// Stand-in for ClickOnce (System.Deployment.Application): the game never runs as a ClickOnce install, so
// CurrentDeployment always throws InvalidDeploymentException and the game falls back to its saved first-run flag.
using System;

namespace System.Deployment.Application
{
    public class InvalidDeploymentException : Exception
    {
        public InvalidDeploymentException(string message) : base(message) { }
    }

    public sealed class ApplicationDeployment
    {
        ApplicationDeployment() { }

        public static ApplicationDeployment CurrentDeployment
        {
            get { throw new InvalidDeploymentException("Application identity is not set."); }
        }

        public bool IsFirstRun { get { return false; } }
    }
}
