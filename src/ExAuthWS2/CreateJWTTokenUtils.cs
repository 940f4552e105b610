using Microsoft.IdentityModel.Tokens;
using Serilog;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;

namespace MIBELOR.OTX.ExAuthWS2
{
    /// <summary>
    /// Creates the JWT tokens handed to the redirected applications.
    /// </summary>
    public static class CreateJWTTokenUtils
    {
        #region Methods

        /// <summary>
        /// Creates a compact JWT, signed with HMAC, for the given user.
        /// </summary>
        /// <param name="pKey">The signing key; its UTF-8 bytes are used.</param>
        /// <param name="pUserName">The user name, written to the claim 'sub'.</param>
        /// <param name="pUseIssuer">True to write the issuer to the claim 'iss'.</param>
        /// <param name="pIssuer">The issuer.</param>
        /// <param name="pUseAudience">True to write the audience to the claim 'aud'.</param>
        /// <param name="pAudience">The audience.</param>
        /// <param name="pTokenExpiration">The lifetime of the token as a TimeSpan (such as 00:05:00).</param>
        /// <param name="pSigningAlgorithm">The JWT name of the algorithm (HS256, HS384 or HS512).</param>
        /// <returns>The signed token.</returns>
        public static string GenerateToken(string pKey, string pUserName, bool pUseIssuer, string pIssuer, bool pUseAudience, string pAudience, string pTokenExpiration, string pSigningAlgorithm)
        {
            using (Log.Logger.TraceMethodCall())
            {
                // The algorithm name is not checked here. The signature is made in WriteToken, so
                // an unsupported name or an unusable key fails there.
                SigningCredentials credentials = new SigningCredentials(
                    new SymmetricSecurityKey(Encoding.UTF8.GetBytes(pKey)),
                    pSigningAlgorithm);

                // A null issuer or audience leaves the 'iss' or 'aud' claim out, as the tests
                // expect. The expiry is UTC now plus the parsed lifetime, so "00:05:00" gives five
                // minutes from now. Text that TimeSpan.Parse cannot read throws FormatException.
                JwtSecurityToken token = new JwtSecurityToken(
                    pUseIssuer ? pIssuer : null,
                    pUseAudience ? pAudience : null,
                    new[] { new Claim(JwtRegisteredClaimNames.Sub, pUserName) },
                    null,
                    DateTime.UtcNow.Add(TimeSpan.Parse(pTokenExpiration)),
                    credentials);

                return new JwtSecurityTokenHandler().WriteToken(token);
            }
        }

        #endregion Methods
    }
}
