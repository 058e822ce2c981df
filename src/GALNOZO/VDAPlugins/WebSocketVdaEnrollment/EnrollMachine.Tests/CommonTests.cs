/*
 * Tests the shared token helpers in process, without launching the tool. Each ValidateToken code
 * is checked, and so is how TokenParser turns an array claim into values. The token reader is run
 * against every source. The reader test writes the EnrollmentToken value under the same registry
 * key the enrollment tool uses, and it replaces Console.In to feed the stdin cases.
 */
using Microsoft.Win32;
using Obrotro.WebSocketVdaEnrollmentCommon;
using System;
using System.IO;
using Xunit;

namespace Obrotro.WebSocketVdaEnrollment.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// The order is significant: Read passes these names as the string, file, stdin and
        /// internal parameters, in that order.
        /// </summary>
        private static readonly string[] ParamNames = { "websocket_token_string", "websocket_token_file", "websocket_token_stdin", "websocket_token_internal" };

        [Theory]
        [InlineData("", TokenValidationCode.EmptyToken)]
        [InlineData("abc", TokenValidationCode.MalformedToken)]
        [InlineData("{\"customer_id\":\"c1\",\"exp\":1000000000}", TokenValidationCode.TokenExpired)]
        [InlineData("{\"customer_id\":\"c1\",\"exp\":4102444800}", TokenValidationCode.Valid)]
        public void ValidateTokenGivesEachCode(string payloadJson, TokenValidationCode expected)
        {
            // Only JSON payloads are wrapped into a JWT, so "" and "abc" reach the validator raw
            // and hit the empty and malformed checks.
            var token = payloadJson.StartsWith("{") ? TestSupport.Token(payloadJson) : payloadJson;

            Assert.Equal(expected, TokenLocalValidator.ValidateToken(token));
        }

        [Fact]
        public void ArrayClaimIsReadAsSeveralValues()
        {
            var token = TestSupport.Token("{\"customer_id\":\"c1\",\"enrollment_apis\":[\"https://a.example/1\",\"https://b.example/2\"]}");

            // Each element of the array claim becomes its own claim, kept in order.
            Assert.Equal(new[] { "https://a.example/1", "https://b.example/2" }, TokenParser.GetClaimsFromTokenWithType(token, "enrollment_apis"));
            Assert.Equal("https://a.example/1", TokenParser.GetFirstClaimFromTokenWithType(token, "enrollment_apis"));
            // A type with no claims gives an empty list, so FirstOrDefault returns null.
            Assert.Null(TokenParser.GetFirstClaimFromTokenWithType(token, "missing"));
        }

        [Fact]
        public void ReaderReadsEachTokenSource()
        {
            var tokenFile = Path.GetTempFileName();
            // The spaces and newline check that the file source trims its content.
            File.WriteAllText(tokenFile, " FileToken \n");
            using (var key = Registry.LocalMachine.CreateSubKey(TestSupport.WebSocketKeyPath))
            {
                key.SetValue("EnrollmentToken", "RegistryToken");
            }

            // "-log:x.log" is skipped because its name is none of the four, and option names match
            // case-insensitively, so the upper-case name still selects the string source.
            Assert.Equal("StringToken", Read("-log:x.log", "-WEBSOCKET_TOKEN_STRING:StringToken"));
            Assert.Equal("FileToken", Read("-websocket_token_file:" + tokenFile));
            Assert.Equal("RegistryToken", Read("-websocket_token_internal"));
            using (var key = Registry.LocalMachine.OpenSubKey(TestSupport.WebSocketKeyPath, true))
            {
                key.DeleteValue("EnrollmentToken");
            }

            Console.SetIn(new StringReader(" StdinToken \n"));
            Assert.Equal("StdinToken", Read("-websocket_token_stdin"));
            // With no source option, the reader falls back to the first line of stdin.
            Console.SetIn(new StringReader("NoSourceToken\n"));
            Assert.Equal("NoSourceToken", Read("-log:x.log"));
        }

        [Fact]
        public void ReaderRefusesTwoSourcesAndAMissingFile()
        {
            Assert.Throws<ArgumentException>(() => Read("-websocket_token_string:a", "-websocket_token_stdin"));
            // A fresh GUID gives a path that does not exist, and the reader turns the resulting
            // IOException into an ArgumentException.
            Assert.Throws<ArgumentException>(() => Read("-websocket_token_file:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
        }

        private static string Read(params string[] args)
        {
            return EnrollmentTokenReader.ReadFromCommandLine(args, ParamNames[0], ParamNames[1], ParamNames[2], ParamNames[3]);
        }
    }
}
