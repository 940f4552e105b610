/*
 * Unit test of token creation. It makes a token with the shared test key and reads it back through
 * SiteServer.Validate, which checks the signature and algorithm but neither issuer nor audience.
 * The test then checks the header, subject, optional issuer and audience, and the expiry.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using Xunit;

namespace MIBELOR.OTX.ExAuthWS2.Tests
{
    public class CreateJWTTokenUtilsTests
    {
        [Theory]
        [InlineData("HS256", false, false)]
        [InlineData("HS512", true, true)]
        public void GenerateToken_MakesATokenThatValidatesWithTheSameKeyAndAlgorithm(string algorithm, bool useIssuer, bool useAudience)
        {
            string token = CreateJWTTokenUtils.GenerateToken(SiteServer.Key, "jdoe", useIssuer, "issuer", useAudience, "audience", "00:05:00", algorithm);

            JwtSecurityToken jwt = SiteServer.Validate(token, algorithm);
            Assert.Equal(algorithm, jwt.Header.Alg);
            Assert.Equal("jdoe", jwt.Subject);
            Assert.Equal(useIssuer ? "issuer" : null, jwt.Payload.Iss);
            Assert.Equal(useAudience ? new[] { "audience" } : new string[0], jwt.Audiences.ToArray());
            // The expiry is asked for as 00:05:00 from creation. The token's exp claim is stored
            // in whole seconds, so ValidTo can fall just under five minutes, while the upper bound
            // is computed after creation.
            Assert.InRange(jwt.ValidTo, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(5));
        }
    }
}
