using System;
using System.IdentityModel.Tokens.Jwt;

namespace Obrotro.WebSocketVdaEnrollmentCommon
{
    public enum TokenValidationCode
    {
        Valid,
        EmptyToken,
        MalformedToken,
        TokenExpired
    }

    /// <summary>
    /// Checks what can be checked of a token on this machine: its form and its expiry.
    /// The signature is checked by the enrollment service.
    /// </summary>
    public static class TokenLocalValidator
    {
        public static TokenValidationCode ValidateToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return TokenValidationCode.EmptyToken;
            }

            JwtSecurityToken jwt;
            try
            {
                // ReadJwtToken only parses; the signature and lifetime are not checked here.
                jwt = new JwtSecurityTokenHandler().ReadJwtToken(token);
            }
            catch (ArgumentException)
            {
                return TokenValidationCode.MalformedToken;
            }

            // A token without exp never expires here, and one whose exp equals now still passes.
            if (jwt.Payload.Exp.HasValue && jwt.ValidTo < DateTime.UtcNow)
            {
                return TokenValidationCode.TokenExpired;
            }

            return TokenValidationCode.Valid;
        }
    }
}
