/*
 * Checks InstallerPolicy: silent mode is chosen only when an argument equals --silent ignoring
 * case, and the exit code is 0 only for an uncancelled run whose setup returned 0.
 */
using Xunit;

namespace PochipetaSetupStub.Tests
{
    public class InstallerPolicyTests
    {
        [Theory]
        [InlineData(InstallerLaunchMode.Silent, "--other", "--SILENT")]
        [InlineData(InstallerLaunchMode.Interactive)]
        [InlineData(InstallerLaunchMode.Interactive, "--other", "silent")]
        public void ParseArgumentsSelectsSilentOnlyForSilentInAnyCase(InstallerLaunchMode expected, params string[] arguments)
        {
            Assert.Equal(expected, InstallerPolicy.ParseArguments(arguments));
        }

        [Theory]
        [InlineData(0, false, 0)]
        [InlineData(1, true, 0)]
        [InlineData(1, false, null)]
        [InlineData(1, false, 3)]
        public void DetermineExitCodeIsZeroOnlyWhenNotCancelledAndSetupReturnedZero(int expected, bool cancelled, int? setupExitCode)
        {
            // A missing setup exit code (null) counts as failure, like a nonzero code such as 3.
            Assert.Equal(expected, InstallerPolicy.DetermineExitCode(cancelled, setupExitCode));
        }
    }
}
