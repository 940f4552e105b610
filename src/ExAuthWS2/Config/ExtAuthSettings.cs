/*
 * Holds the service settings as raw strings and moves them between three places: the loaded app
 * settings, a JSON or Base64 settings token, and the Web.config file itself. Current builds a
 * fresh object from the loaded app settings on every access. TryParse builds one from a token.
 * Save writes an object's eleven values back to the file, adding keys that do not exist yet. No
 * value is converted or checked here; typed parsing and validation happen in ConfigurationModel,
 * which reads Current and produces the instances passed to Save.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Configuration;
using System.Text;
using System.Web.Configuration;

namespace MIBELOR.OTX.ExAuthWS2.Config
{
    /// <summary>
    /// JSON tokens for TryParse must use these property names, not the app-setting keys below.
    /// </summary>
    internal class ExtAuthSettings
    {
		#region Constants

		/// <summary>
		/// These are the keys under appSettings; GetCurrentSettings reads them and Save writes
		/// them, one key per property.
		/// </summary>
		private const string SETTING_URI_BASE = "RedirectURLBase";
        private const string SETTING_ACCEPT_ALL = "AcceptAllRedirects";
        private const string SETTING_KEY = "Key";
        private const string SETTING_SIGNING_ALG = "SigningAlg";
        private const string SETTING_ISSUER = "Issuer";
        private const string SETTING_AUDIENCE = "Audience";
        private const string SETTING_PARAM_TOKEN = "ParamToken";
        private const string SETTING_PARAM_REDIRECT = "ParamRedirect";
        private const string SETTING_TOKEN_EXPIRATION = "TokenExpiration";
        private const string SETTING_USE_USERPRINCIPALNAME = "UseUserPrincipalName";
        private const string SETTING_LOG_LEVEL = "LogLevel";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Not cached: each get re-reads all eleven app settings. Callers that touch Current
        /// several times read the configuration each time and can see a value that changed in
        /// between.
        /// </summary>
        public static ExtAuthSettings Current
        {
            get
            {
                return GetCurrentSettings();
            }
        }

        public string BaseUri { get; set; }

        public string AcceptAll { get; set; }

        public string Key { get; set; }

        public string SigningAlgorithm { get; set; }

        public string Issuer { get; set; }

        public string Audience { get; set; }

        public string TokenParameter { get; set; }

        public string RedirectParameter { get; set; }

        public string TokenExpiration { get; set; }

        public string UseUserPrincipalName { get; set; }

        public string LogLevel { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// A key absent from appSettings yields null for its property, because the AppSettings
        /// indexer returns null for unknown names.
        /// </summary>
        private static ExtAuthSettings GetCurrentSettings()
        {
            using (Log.Logger.TraceMethodCall())
            {
                ExtAuthSettings result = new ExtAuthSettings()
                {
                    BaseUri = WebConfigurationManager.AppSettings[SETTING_URI_BASE],
                    AcceptAll = WebConfigurationManager.AppSettings[SETTING_ACCEPT_ALL],
                    Key = WebConfigurationManager.AppSettings[SETTING_KEY],
                    SigningAlgorithm = WebConfigurationManager.AppSettings[SETTING_SIGNING_ALG],
                    Issuer = WebConfigurationManager.AppSettings[SETTING_ISSUER],
                    Audience = WebConfigurationManager.AppSettings[SETTING_AUDIENCE],
                    TokenParameter = WebConfigurationManager.AppSettings[SETTING_PARAM_TOKEN],
                    RedirectParameter = WebConfigurationManager.AppSettings[SETTING_PARAM_REDIRECT],
                    TokenExpiration = WebConfigurationManager.AppSettings[SETTING_TOKEN_EXPIRATION],
                    UseUserPrincipalName = WebConfigurationManager.AppSettings[SETTING_USE_USERPRINCIPALNAME],
                    LogLevel = WebConfigurationManager.AppSettings[SETTING_LOG_LEVEL]
                };

                return result;
            }
        }

        /// <summary>
        /// Parses the provided settings token into an object of this class.
        /// </summary>
        /// <param name="pSettingsToken">The settings token to parse.</param>
        /// <param name="pSettings">The parsed settings.</param>
        /// <returns>True if the token is a valid settings token, otherwise false.</returns>
        public static bool TryParse(string pSettingsToken, out ExtAuthSettings pSettings)
        {
            using (Log.Logger.TraceMethodCall())
            {
                // Set up front so that every false return leaves the out value null.
                pSettings = null;

                ExtAuthSettings result = new ExtAuthSettings();
                try
                {
                    // A token whose text begins with a brace, after leading whitespace, is treated
                    // as JSON; anything else is taken as Base64. A null token makes TrimStart
                    // throw, and the general catch turns that into false.
                    if (pSettingsToken.TrimStart().StartsWith("{"))
                    {
                        // Properties are matched by their C# property names, and those absent from
                        // the JSON stay null.
                        result = JsonConvert.DeserializeObject<ExtAuthSettings>(pSettingsToken);
                    }
                    else
                    {
                        // Decodes the Base64 bytes as UTF-16 little-endian text and parses the
                        // result again, so a token must be the Base64 of UTF-16 JSON. Further
                        // Base64 layers are unwrapped one per call until JSON or an error appears.
                        // Example: the JSON object {"Key":"k"}, encoded as UTF-16 and then as
                        // Base64, yields an object with only Key set.
                        return TryParse(Encoding.Unicode.GetString(Convert.FromBase64String(pSettingsToken)), out pSettings);
                    }
                }
                catch (JsonReaderException)
                {
                    return false;
                }
                catch (FormatException)
                {
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }

                // Only the JSON branch reaches this point; the Base64 branch returns the recursive
                // call's result directly.
                pSettings = result;
                return true;
            }
        }

        /// <summary>
        /// Saves the current configuration to Web.config
        /// </summary>
        public void Save()
        {
            using (Log.Logger.TraceMethodCall())
            {
                // Opens the application root Web.config for writing, separately from the
                // AppSettings collection that Current reads.
                Configuration configuration = WebConfigurationManager.OpenWebConfiguration("~");

                // Each key follows the same pattern: add it when missing, otherwise overwrite its
                // value. Save therefore upserts all eleven keys and never deletes one.
                if (configuration.AppSettings.Settings[SETTING_URI_BASE] == null)
                {
                    configuration.AppSettings.Settings.Add(SETTING_URI_BASE, this.BaseUri);
                }
                else
                {
                    configuration.AppSettings.Settings[SETTING_URI_BASE].Value = this.BaseUri;
                }

                if (configuration.AppSettings.Settings[SETTING_ACCEPT_ALL] == null)
                {
                    configuration.AppSettings.Settings.Add(SETTING_ACCEPT_ALL, this.AcceptAll);
                }
                else
                {
                    configuration.AppSettings.Settings[SETTING_ACCEPT_ALL].Value = this.AcceptAll;
                }

                if (configuration.AppSettings.Settings[SETTING_KEY] == null)
                {
                    configuration.AppSettings.Settings.Add(SETTING_KEY, this.Key);
                }
                else
                {
                    configuration.AppSettings.Settings[SETTING_KEY].Value = this.Key;
                }

                if (configuration.AppSettings.Settings[SETTING_SIGNING_ALG] == null)
                {
                    configuration.AppSettings.Settings.Add(SETTING_SIGNING_ALG, this.SigningAlgorithm);
                }
                else
                {
                    configuration.AppSettings.Settings[SETTING_SIGNING_ALG].Value = this.SigningAlgorithm;
                }

                if (configuration.AppSettings.Settings[SETTING_ISSUER] == null)
                {
                    configuration.AppSettings.Settings.Add(SETTING_ISSUER, this.Issuer);
                }
                else
                {
                    configuration.AppSettings.Settings[SETTING_ISSUER].Value = this.Issuer;
                }

                if (configuration.AppSettings.Settings[SETTING_AUDIENCE] == null)
                {
                    configuration.AppSettings.Settings.Add(SETTING_AUDIENCE, this.Audience);
                }
                else
                {
                    configuration.AppSettings.Settings[SETTING_AUDIENCE].Value = this.Audience;
                }

                if (configuration.AppSettings.Settings[SETTING_PARAM_TOKEN] == null)
                {
                    configuration.AppSettings.Settings.Add(SETTING_PARAM_TOKEN, this.TokenParameter);
                }
                else
                {
                    configuration.AppSettings.Settings[SETTING_PARAM_TOKEN].Value = this.TokenParameter;
                }

                if (configuration.AppSettings.Settings[SETTING_PARAM_REDIRECT] == null)
                {
                    configuration.AppSettings.Settings.Add(SETTING_PARAM_REDIRECT, this.RedirectParameter);
                }
                else
                {
                    configuration.AppSettings.Settings[SETTING_PARAM_REDIRECT].Value = this.RedirectParameter;
                }

                if (configuration.AppSettings.Settings[SETTING_TOKEN_EXPIRATION] == null)
                {
                    configuration.AppSettings.Settings.Add(SETTING_TOKEN_EXPIRATION, this.TokenExpiration);
                }
                else
                {
                    configuration.AppSettings.Settings[SETTING_TOKEN_EXPIRATION].Value = this.TokenExpiration;
                }

				if (configuration.AppSettings.Settings[SETTING_USE_USERPRINCIPALNAME] == null)
				{
					configuration.AppSettings.Settings.Add(new KeyValueConfigurationElement(SETTING_USE_USERPRINCIPALNAME, this.UseUserPrincipalName));
				}
				else
				{
					configuration.AppSettings.Settings[SETTING_USE_USERPRINCIPALNAME].Value = this.UseUserPrincipalName;
				}

                // For this key alone, the add branch is also taken when an entry exists but its
                // value is null.
                if (configuration.AppSettings.Settings[SETTING_LOG_LEVEL]?.Value == null)
                {
                    configuration.AppSettings.Settings.Add(SETTING_LOG_LEVEL, this.LogLevel);
                }
                else
                {
                    configuration.AppSettings.Settings[SETTING_LOG_LEVEL].Value = this.LogLevel;
                }

				// Minimal mode writes only the properties that changed. Nothing reaches the file
				// before this call, so an exception in an earlier step leaves the file as it was.
				configuration.Save(ConfigurationSaveMode.Minimal);
            }
        }

		#endregion Methods
	}
}
