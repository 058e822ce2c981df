/*
 * Helpers shared by the test classes: the WebSocket registry key path, the path to the built tool,
 * a JWT builder, and a process runner. Run returns the exit code and both output streams, and it
 * sets extra environment variables only on the child process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// The tests share the registry key of the WebSocket settings and the enrollment server's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.WebSocketVdaEnrollment.Tests
{
    static class TestSupport
    {
        internal const string WebSocketKeyPath = @"SOFTWARE\Obrotro\VirtualDesktopAgent\WebSocket";

        /// <summary>
        /// Derived from the test output folder by swapping the project folder name, so both
        /// projects must build to matching paths.
        /// </summary>
        internal static readonly string EnrollMachineExe =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("EnrollMachine.Tests", "EnrollMachine"), "EnrollMachine.exe");

        /// <summary>
        /// A JWT with the given payload; its signature is not checked on the machine.
        /// </summary>
        internal static string Token(string payloadJson)
        {
            // Header and payload are base64url-encoded JSON; the third segment is fixed text,
            // which works because the local validator only reads the token.
            return Base64Url("{\"alg\":\"RS256\",\"typ\":\"JWT\"}") + "." + Base64Url(payloadJson) + ".c2lnbmF0dXJl";
        }

        internal static (int ExitCode, string Output, string Error) Run(string fileName, string arguments, params string[] environment)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var setting in environment)
            {
                // Splits at the first '=', so a value may itself contain '='; an entry without '='
                // makes Substring throw ArgumentOutOfRangeException.
                var separator = setting.IndexOf('=');
                startInfo.EnvironmentVariables[setting.Substring(0, separator)] = setting.Substring(separator + 1);
            }

            using (var process = Process.Start(startInfo))
            {
                // stdout is drained asynchronously while stderr is read to the end, so neither
                // pipe can fill up and stall the child.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output.Result, error);
            }
        }

        private static string Base64Url(string text)
        {
            // Converts standard base64 to base64url: the '=' padding is dropped and '+' and '/'
            // become '-' and '_'.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
