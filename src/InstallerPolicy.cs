/*
 * Rules shared by startup and the setup window. The --silent switch, matched case-insensitively,
 * selects silent mode. The exit code is 0 only when the run was not cancelled and setup returned
 * exactly 0; null or any other code gives 1.
 */
using System.Collections.Generic;
using System.Linq;

namespace PochipetaSetupStub
{
    public enum InstallerLaunchMode
    {
        Interactive,
        Silent
    }

    public static class InstallerPolicy
    {
        public static InstallerLaunchMode ParseArguments(IEnumerable<string> arguments)
        {
            return arguments.Any(argument => string.Equals(argument, "--silent", System.StringComparison.OrdinalIgnoreCase))
                ? InstallerLaunchMode.Silent
                : InstallerLaunchMode.Interactive;
        }

        public static int DetermineExitCode(bool cancelled, int? setupExitCode)
        {
            return !cancelled && setupExitCode == 0 ? 0 : 1;
        }
    }
}
