/*
 * Runs the built EnrollMachine.exe under mono. It checks that -help prints the usage text and
 * exits 0, and that a token which is not a JWT exits with TokenInvalid and reports MalformedToken
 * on stderr.
 */
using Xunit;

namespace Obrotro.WebSocketVdaEnrollment.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void HelpPrintsUsageAndExitsZero()
        {
            var (exitCode, output, _) = TestSupport.Run("mono", $"\"{TestSupport.EnrollMachineExe}\" -help");

            Assert.Equal(0, exitCode);
            Assert.Contains("Usage: EnrollMachine.exe", output);
        }

        [Fact]
        public void TokenThatIsNotAJwtExitsTokenInvalid()
        {
            var (exitCode, _, error) = TestSupport.Run("mono", $"\"{TestSupport.EnrollMachineExe}\" -websocket_token_string:abc", "STUB_SERVICES=brokeragent");

            Assert.Equal((int)EnrollResult.TokenInvalid, exitCode);
            Assert.Contains("TokenInvalid:MalformedToken", error);
        }
    }
}
