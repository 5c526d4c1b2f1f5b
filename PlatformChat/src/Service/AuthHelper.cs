/*
 * Turns a token string into a UserInfo by reading the claims in the JWT payload.
 * AuthorizationService calls it after each login or tenant switch.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace PlatformChat.Service
{
    public class AuthHelper
    {
        public static UserInfo DecodeToken(string token)
        {
            if (token == null) return null;
            var parts = token.Split('.');
            // If the token is null, or does not split into exactly three dot-separated parts, the
            // result is null, and ProcessResponse reports that as StatusError.
            if (parts.Length != 3) return null;

            // decoding jwt token
            var handler = new JwtSecurityTokenHandler();
            var jwtSecurityToken = handler.ReadJwtToken(token);

        // set user info
        var userInfo = new UserInfo();
            // Claim types not listed below are ignored, and a repeated claim type overwrites the
            // earlier value. A non-numeric "sol", "aud" or "sub" value, or an "admin" value that
            // is not a boolean, throws from Parse.
            foreach (var claim in jwtSecurityToken.Claims)
            {
                if (claim.Type == "sol")
                {
                    userInfo.ApplicationId = long.Parse(claim.Value);
                }
                else if (claim.Type == "aud")
                {
                    userInfo.TenantId = long.Parse(claim.Value);
                }
                else if (claim.Type == "sub")
                {
                    userInfo.UserId = long.Parse(claim.Value);
                }
                else if (claim.Type == "admin")
                {
                    userInfo.JalverixAdmin = bool.Parse(claim.Value);
                }
                else if (claim.Type == "status")
                {
                    userInfo.Status = claim.Value;
                }
            }

            userInfo.IssueDate = jwtSecurityToken.IssuedAt;
            userInfo.ExpiryDate = jwtSecurityToken.ValidTo;
            return userInfo;
        }
    }
}
