using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace GALREVAN.Framework.ApiUtils {
    /// <summary>
    /// Extension methods for reading the caller of a request.
    /// </summary>
    public static class HttpRequestExtensions {
        private const string BearerPrefix = "Bearer ";

        /// <summary>
        /// Reads the user from the request's bearer token; null when there is none. The token is
        /// decoded, not validated: it only names the caller. A token that can't be read throws.
        /// </summary>
        public static Task<RequestUser> GetRequestInfo(this HttpRequest request) {
            string authorization = request.Headers.Authorization;
            if (authorization == null || !authorization.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase)) return Task.FromResult<RequestUser>(null);
            JwtSecurityToken token = new JwtSecurityTokenHandler().ReadJwtToken(authorization.Substring(BearerPrefix.Length).Trim());
            string Claim(string type) => token.Claims.FirstOrDefault(claim => claim.Type == type)?.Value;
            Guid.TryParse(Claim("userId"), out Guid userId);
            Guid.TryParse(Claim("applicationId"), out Guid applicationId);
            return Task.FromResult(new RequestUser {
                UserId = userId,
                UserName = Claim("username"),
                ApplicationId = applicationId
            });
        }
    }
}
