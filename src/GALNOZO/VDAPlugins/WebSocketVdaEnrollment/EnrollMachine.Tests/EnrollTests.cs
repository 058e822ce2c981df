/*
 * Runs enrollment end to end by starting enroll.sh under bash with a JWT on the command line and
 * NAME=VALUE settings as environment variables. Each test then checks the exit code, the stderr
 * message and the values written under the WebSocket registry key. The constructor clears that key
 * before every test, so values from an earlier run cannot satisfy the asserts. Payload builds the
 * claims, and Enroll wraps them with TestSupport.Token.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Obrotro.WebSocketVdaEnrollment.Tests
{
    /// <summary>
    /// Enrolling as its users do here: stubs/enroll.sh with the enrollment server stand-in.
    /// </summary>
    public class EnrollTests
    {
        private const string CustomerId = "examplecustomer";
        private const string EnrollmentApi = "https://localhost:8443/enrollment/vda";
        private const long FarFuture = 4102444800;

        /// <summary>
        /// Climbs eight folders from the test output directory to the repository's stubs/enroll.sh,
        /// so the path depends on how deep the build output sits.
        /// </summary>
        private static readonly string StartScript =
            Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../../../../stubs/enroll.sh"));

        public EnrollTests()
        {
            // xUnit makes a new instance for each test, so this runs before every test; false
            // keeps it from throwing when the key is absent.
            Registry.LocalMachine.DeleteSubKeyTree(TestSupport.WebSocketKeyPath, false);
        }

        [Fact]
        public void EnrollsUnjoinedMachine()
        {
            var logPath = Path.Combine(Path.GetTempPath(), "enrollmachine-tests.log");
            // Deleting the log first means the Contains checks only see this run's lines.
            File.Delete(logPath);

            var (exitCode, _, error) = Enroll(Payload(CustomerId), $"-log:{logPath}", string.Empty);

            Assert.Equal(0, exitCode);
            Assert.Contains("Success:Success", error);
            var values = WebSocketValues();
            // The expected site id is the GUID built from the 16-byte MD5 hash of the customer
            // id's UTF-8 bytes.
            Assert.Equal(new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(CustomerId))).ToString(), values["VirtualSiteId"]);
            // The DDC list is stored joined with single spaces by SaveListOfDDCs.
            Assert.Equal("ddc1.example.local ddc2.example.local", values["ListOfDDCs"]);
            Assert.Equal("NonDomainJoined", values["MachineType"]);
            Assert.True(Guid.TryParse((string)values["VdaHostId"], out _));
            Assert.StartsWith("S-1-5-21-", (string)values["VirtualSid"]);
            Assert.NotEmpty((string)values["PublicKey"]);
            var log = File.ReadAllText(logPath);
            Assert.Contains("Websocket vda enrollment successful", log);
            Assert.Contains("Restart BrokerAgent service completed!", log);
        }

        /// <summary>
        /// Each row gives the environment settings, then the expected MachineType, VdaHostId and
        /// VirtualSid, and the UseDomainJoinedMode DWORD.
        /// </summary>
        [Theory]
        [InlineData("STUB_DOMAIN=EXAMPLE STUB_COMPUTER_SID=S-1-5-21-1-2-3-1000", "AdJoined", "00000000-0000-0000-0000-000000000000-S-1-5-21-1-2-3-1000", "", 1)]
        [InlineData("STUB_AAD_DEVICE_ID=0000000a-000b-000c-0d00-0000000000e0", "AadJoined", "0000000a-000b-000c-0d00-0000000000e0", "S-1-5-21-10-786443-13-3758096384", 0)]
        public void EnrollsJoinedMachineWithItsIdentity(string settings, string machineType, string vdaHostId, string virtualSid, int useDomainJoinedMode)
        {
            var (exitCode, _, _) = Enroll(Payload(CustomerId), string.Empty, settings);

            Assert.Equal(0, exitCode);
            var values = WebSocketValues();
            Assert.Equal(machineType, values["MachineType"]);
            Assert.Equal(vdaHostId, values["VdaHostId"]);
            Assert.Equal(virtualSid, values["VirtualSid"]);
            // A REG_DWORD reads back as a boxed int, so it compares equal to the int column.
            Assert.Equal(useDomainJoinedMode, values["UseDomainJoinedMode"]);
        }

        /// <summary>
        /// Each row gives a token or setting that must make the tool exit with that EnrollResult
        /// and write a stderr line starting "Result:detail". A null customer id drops the
        /// customer_id claim, and the port-1 API address makes the request fail.
        /// </summary>
        [Theory]
        [InlineData("othercustomer", EnrollmentApi, FarFuture, "", EnrollResult.TokenInvalid, "TokenInvalid:Enroll machine failed. StatusCode: Unauthorized")]
        [InlineData(null, EnrollmentApi, FarFuture, "", EnrollResult.TokenMissingRequiredClaims, "TokenMissingRequiredClaims:CustomerId")]
        [InlineData(CustomerId, EnrollmentApi, 1000000000, "", EnrollResult.TokenInvalid, "TokenInvalid:TokenExpired")]
        [InlineData(CustomerId, EnrollmentApi, FarFuture, "STUB_AAD_DEVICE_ID=not-a-guid", EnrollResult.AadDeviceIdNotValid, "AadDeviceIdNotValid:")]
        [InlineData(CustomerId, EnrollmentApi, FarFuture, "STUB_DOMAIN=EXAMPLE", EnrollResult.ADMachineFailedToFindSid, "ADMachineFailedToFindSid:")]
        [InlineData(CustomerId, "https://localhost:1/enrollment/vda", FarFuture, "", EnrollResult.EnrollRequestFailed, "EnrollRequestFailed:")]
        public void FailureExitsWithItsResult(string customerId, string enrollmentApi, long exp, string settings, EnrollResult expected, string message)
        {
            var (exitCode, _, error) = Enroll(Payload(customerId, enrollmentApi, exp), string.Empty, settings);

            // The exit code is the numeric value of the EnrollResult member.
            Assert.Equal((int)expected, exitCode);
            Assert.StartsWith(message, error);
        }

        private static string Payload(string customerId, string enrollmentApi = EnrollmentApi, long exp = FarFuture)
        {
            return (customerId == null ? "{" : $"{{\"customer_id\":\"{customerId}\",") + $"\"enrollment_apis\":[\"{enrollmentApi}\"],\"exp\":{exp}}}";
        }

        private static (int ExitCode, string Output, string Error) Enroll(string payloadJson, string arguments, string settings)
        {
            // The settings are split on spaces into NAME=VALUE entries, so no single setting may
            // contain a space.
            return TestSupport.Run("bash", $"\"{StartScript}\" -websocket_token_string:{TestSupport.Token(payloadJson)} {arguments}",
                settings.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static Dictionary<string, object> WebSocketValues()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(TestSupport.WebSocketKeyPath))
            {
                // All values are copied into a dictionary while the key is still open, keyed by
                // value name.
                return key.GetValueNames().ToDictionary(name => name, name => key.GetValue(name));
            }
        }
    }
}
