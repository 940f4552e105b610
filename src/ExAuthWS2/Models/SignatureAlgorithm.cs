/*
 * HMAC algorithms offered for token signing; each Description gives the matching HMAC name.
 */
using Microsoft.IdentityModel.Tokens;
using System.ComponentModel;

namespace MIBELOR.OTX.ExAuthWS2.Models
{
    public enum SignatureAlgorithm
    {
        [Description("HmacSha256")]
        HS256 = 1,

        [Description("HmacSha384")]
        HS384,

        [Description("HmacSha512")]
        HS512,
    }
}
