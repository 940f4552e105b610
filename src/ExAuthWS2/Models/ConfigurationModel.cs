/*
 * Typed form of the settings, used by the configuration pages and by the token-issuing action.
 * FromSettings parses the string values of ExtAuthSettings.Current into bools and enums.
 * ToSettings turns a posted model back into strings for ExtAuthSettings.Save, so a value written
 * by ToSettings reads back unchanged.
 */
using Microsoft.IdentityModel.Tokens;
using MIBELOR.OTX.ExAuthWS2.Config;
using Serilog.Events;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MIBELOR.OTX.ExAuthWS2.Models
{
    public class ConfigurationModel
    {
		#region Properties

		[Display(Name ="Basis URI")]
        [Required]
        public string BaseUri { get; set; }

		[Display(Name = "Erlaube jede Weiterleitung")]
		public bool AcceptAll { get; set; }

        /// <summary>
        /// Model validation rejects a key under 256 characters when the form is posted;
        /// FromSettings does not check this length.
        /// </summary>
        [Display(Name = "Schlüssel")]
        [Required, MinLength(256, ErrorMessage = "The key is to short. Use at least 256 characters.")]

        public string Key { get; set; }

		[Display(Name = "Signier Algorithmus")]
		public SignatureAlgorithm SigningAlgorithm { get; set; }

        [Display(Name ="Aussteller (optional)")]
        public string Issuer { get; set; }

		[Display(Name = "Empfänger (optional)")]
		public string Audience { get; set; }

        [Display(Name = "Token Parameter")]
        [Required]
        public string TokenParameter { get; set; }

        [Display(Name = "Weiterleitungs Parameter")]
        [Required]
        public string RedirectParameter { get; set; }

        [Display(Name = "Token Ablauf")]
        [Required]
        public string TokenExpiration { get; set; }

		[Display(Name = "Benutzeranmeldung in Token einfügen (Benutzer@Domäne.Tld)")]
		public bool UseUserPrincipalName { get; set; }

		[Display(Name = "Protokoll Level")]
		public LogEventLevel LogLevel { get; set; }
        
        #endregion Properties

        #region Methods

        public static ConfigurationModel FromSettings()
        {
            ConfigurationModel result = new ConfigurationModel();

            result.BaseUri = ExtAuthSettings.Current.BaseUri;
            // Only a case-insensitive "true" counts; null or any other value gives false, so the
            // "True" written by ToSettings round-trips.
            result.AcceptAll = string.Compare(ExtAuthSettings.Current.AcceptAll, "true", true) == 0;
            result.Key = ExtAuthSettings.Current.Key;
            result.Issuer = ExtAuthSettings.Current.Issuer;
            result.Audience = ExtAuthSettings.Current.Audience;
            result.TokenParameter = ExtAuthSettings.Current.TokenParameter;
            result.RedirectParameter = ExtAuthSettings.Current.RedirectParameter;
            result.TokenExpiration = ExtAuthSettings.Current.TokenExpiration;
            result.UseUserPrincipalName = string.Compare(ExtAuthSettings.Current.UseUserPrincipalName, "true", true) == 0;

            // Enum.Parse accepts an exact-case member name such as HS256 or a number such as 1,
            // and throws for null or unknown text. FromSettings, and every page that uses it,
            // therefore fail until both settings hold valid values.
            result.SigningAlgorithm = (SignatureAlgorithm)Enum.Parse(
                typeof(SignatureAlgorithm),
                ExtAuthSettings.Current.SigningAlgorithm);

            result.LogLevel = (LogEventLevel)Enum.Parse(
                typeof(LogEventLevel),
                ExtAuthSettings.Current.LogLevel);

            return result;
        }

        /// <summary>
        /// Booleans become "True" or "False", and enums become their member names, such as
        /// Information for the log level, matching what FromSettings parses.
        /// </summary>
        internal ExtAuthSettings ToSettings()
        {
            return new ExtAuthSettings()
            {
                BaseUri = this.BaseUri,
                AcceptAll = this.AcceptAll.ToString(),
                Key = this.Key,
                SigningAlgorithm = this.SigningAlgorithm.ToString(),
                Issuer = this.Issuer,
                Audience = this.Audience,
                TokenParameter = this.TokenParameter,
                RedirectParameter = this.RedirectParameter,
                TokenExpiration = this.TokenExpiration,
                UseUserPrincipalName = this.UseUserPrincipalName.ToString(),
                LogLevel = this.LogLevel.ToString(),
            };
        }

        #endregion Methods
    }
}
