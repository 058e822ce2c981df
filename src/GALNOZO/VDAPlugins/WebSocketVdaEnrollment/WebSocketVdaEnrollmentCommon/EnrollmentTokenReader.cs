/*
 * Reads the enrollment token from whichever of four command-line sources is named. The sources are
 * an inline string, a file, the EnrollmentToken value under the WebSocket registry key, or stdin,
 * and stdin is also used when no source is named. All arguments are scanned first, so naming two
 * sources raises ArgumentException before anything is read. Arguments without a leading '-', or
 * with a name outside the four, are ignored.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;

namespace Obrotro.WebSocketVdaEnrollmentCommon
{
    public static class EnrollmentTokenReader
    {
        private const string WebSocketKeyPath = @"SOFTWARE\Obrotro\VirtualDesktopAgent\WebSocket";
        private const string EnrollmentTokenValueName = "EnrollmentToken";

        /// <summary>
        /// Reads the enrollment token from the one source named on the command line: -stringParam:token,
        /// -fileParam:path, -stdinParam or -internalParam (the registry). With no source the token is read from stdin.
        /// </summary>
        public static string ReadFromCommandLine(string[] args, string stringParamName, string fileParamName, string stdinParamName, string internalParamName)
        {
            string sourceName = null, sourceValue = null;
            foreach (var arg in args.Where(a => a.StartsWith("-")))
            {
                var separator = arg.IndexOf(':');
                // The name ends at the first ':', so "-websocket_token_file:C:\t.txt" gives the
                // name websocket_token_file and the value "C:\t.txt".
                var name = separator < 0 ? arg.Substring(1) : arg.Substring(1, separator - 1);
                if (!new[] { stringParamName, fileParamName, stdinParamName, internalParamName }.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (sourceName != null)
                {
                    throw new ArgumentException("Only one token source can be specified.");
                }

                sourceName = name;
                // A source named without ':' has a null value; the stdin and internal sources need
                // none.
                sourceValue = separator < 0 ? null : arg.Substring(separator + 1);
            }

            // When no source was named, sourceName is null and every Equals is false, so control
            // falls through to stdin.
            if (stringParamName.Equals(sourceName, StringComparison.OrdinalIgnoreCase))
            {
                // The inline token is returned as given, without the trimming applied to the file
                // and stdin sources.
                return sourceValue;
            }

            if (fileParamName.Equals(sourceName, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    return File.ReadAllText(sourceValue).Trim();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    throw new ArgumentException($"Failed to read the token file {sourceValue}: {ex.Message}", ex);
                }
            }

            if (internalParamName.Equals(sourceName, StringComparison.OrdinalIgnoreCase))
            {
                using (var key = Registry.LocalMachine.OpenSubKey(WebSocketKeyPath))
                {
                    // A missing key or a non-string value both end in ArgumentException.
                    return key?.GetValue(EnrollmentTokenValueName) as string
                        ?? throw new ArgumentException($"No {EnrollmentTokenValueName} value under HKLM\\{WebSocketKeyPath}.");
                }
            }

            // Only the first line is read, and end of input gives null.
            return Console.In.ReadLine()?.Trim();
        }
    }
}
