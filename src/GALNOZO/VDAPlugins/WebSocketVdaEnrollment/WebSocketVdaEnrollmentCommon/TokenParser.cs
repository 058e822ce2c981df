using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace Obrotro.WebSocketVdaEnrollmentCommon
{
    public static class TokenParser
    {
        public static string GetFirstClaimFromTokenWithType(string token, string type)
        {
            // A claim that is absent gives null.
            return GetClaimsFromTokenWithType(token, type).FirstOrDefault();
        }

        /// <summary>
        /// The values of every claim of the given type; an array claim gives one value per element.
        /// </summary>
        public static IList<string> GetClaimsFromTokenWithType(string token, string type)
        {
            // Nothing is caught, so a token that does not parse throws to the caller.
            return new JwtSecurityTokenHandler().ReadJwtToken(token).Claims
                .Where(c => c.Type == type)
                .Select(c => c.Value)
                .ToList();
        }
    }
}
