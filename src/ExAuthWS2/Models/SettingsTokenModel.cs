/*
 * Form model that carries one posted settings token as plain text.
 */
namespace MIBELOR.OTX.ExAuthWS2.Models
{
    public class SettingsTokenModel
    {
        #region Properties

        public string Token { get; set; }

        #endregion Properties
    }
}
