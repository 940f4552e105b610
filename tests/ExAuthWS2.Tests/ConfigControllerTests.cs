/*
 * End-to-end tests of the configuration pages. Each test starts a real site through SiteServer
 * with its own copy of Web.config. The tests post forms and then check both the answer and the
 * rewritten Web.config. A saved change only takes effect after the application restarts on the
 * Web.config change, so the later requests show whether the new settings are live.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace MIBELOR.OTX.ExAuthWS2.Tests
{
    public class ConfigControllerTests
    {
        [Fact]
        public void Index_ShowsTheSettingsOfWebConfig()
        {
            // The two extra arguments set the Issuer appSetting before the site starts, so the
            // page must be reading the file's values.
            using (SiteServer site = new SiteServer("Issuer", "issuer-of-web-config"))
            {
                string page = site.Get("/Config").Content.ReadAsStringAsync().Result;

                Assert.Contains("issuer-of-web-config", page);
                Assert.Contains("http://app.example/base", page);
            }
        }

        [Fact]
        public void Save_WritesValidSettingsThatTheNextSignInUses_AndAnswersInvalidOnesWithTheEditForm()
        {
            using (SiteServer site = new SiteServer())
            {
                string before = site.WebConfig;
                // A 5-character key fails validation; the edit form comes back with the message,
                // and Web.config stays byte-for-byte the same.
                HttpResponseMessage invalid = site.Post("/Config/Save", Settings("Key", "short"));
                Assert.Contains("The key is to short", invalid.Content.ReadAsStringAsync().Result);
                Assert.Equal(before, site.WebConfig);

                // A valid save answers 302 to /Config. The next sign-in then uses the parameter
                // "jwt", HS512 and the new issuer, which proves the site restarted with the file
                // it wrote.
                HttpResponseMessage saved = site.Post("/Config/Save", Settings("TokenParameter", "jwt", "SigningAlgorithm", "HS512", "Issuer", "new-issuer"));
                Assert.Equal(HttpStatusCode.Found, saved.StatusCode);
                Assert.Equal("/Config", saved.Headers.Location.OriginalString);
                Assert.Contains("new-issuer", site.WebConfig);
                Assert.Equal("new-issuer", SiteServer.ReadToken(site.Get("/"), "jwt", "HS512").Issuer);
            }
        }

        [Fact]
        public void SaveToken_WritesTheSettingsOfAToken_AndAnswersAnyOtherTextWithTheError()
        {
            using (SiteServer site = new SiteServer())
            {
                string before = site.WebConfig;
                HttpResponseMessage invalid = site.Post("/Config/SaveToken", new Dictionary<string, string> { ["Token"] = "no settings token" });
                Assert.Contains("Failed to read settings token!", invalid.Content.ReadAsStringAsync().Result);
                Assert.Equal(before, site.WebConfig);

                // The token is the settings dictionary serialised to JSON, encoded as UTF-16
                // (Encoding.Unicode) and then as Base64. Text that fails this decoding gets the
                // error message instead.
                string token = Convert.ToBase64String(Encoding.Unicode.GetBytes(JsonConvert.SerializeObject(Settings("TokenParameter", "from-token"))));
                Assert.Equal(HttpStatusCode.Found, site.Post("/Config/SaveToken", new Dictionary<string, string> { ["Token"] = token }).StatusCode);
                SiteServer.ReadToken(site.Get("/"), "from-token");
            }
        }

        [Fact]
        public void Index_LogsItsViewerAtTheDebugLevelOnly()
        {
            using (SiteServer site = new SiteServer())
            {
                // The log sits in the temporary site's App_Data. Under the default Information
                // level the viewer line is not written; after a save sets Debug, the restarted
                // site writes it.
                string log = Path.Combine(site.SiteDirectory, "App_Data", "ExAuthWS2.log");
                site.Get("/Config");
                Assert.DoesNotContain("Configuration viewed by", ReadAll(log));

                site.Post("/Config/Save", Settings("LogLevel", "Debug"));
                site.Get("/Config");
                Assert.Contains(@"Configuration viewed by: CORP\jdoe", ReadAll(log));
            }
        }

        /// <summary>
        /// Starts from a complete valid form and applies changes as name/value pairs. For example,
        /// Settings("Key", "short") keeps every default but Key. An odd number of arguments throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static Dictionary<string, string> Settings(params string[] changes)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                ["BaseUri"] = "http://app.example/base", ["AcceptAll"] = "false", ["Key"] = SiteServer.Key, ["SigningAlgorithm"] = "HS256",
                ["Issuer"] = "", ["Audience"] = "", ["TokenParameter"] = "token", ["RedirectParameter"] = "redirect",
                ["TokenExpiration"] = "00:05:00", ["UseUserPrincipalName"] = "false", ["LogLevel"] = "Information",
            };
            for (int i = 0; i < changes.Length; i += 2)
            {
                settings[changes[i]] = changes[i + 1];
            }

            return settings;
        }

        private static string ReadAll(string path)
        {
            // FileShare.ReadWrite lets this read open the file while the site's logger still holds
            // it open for writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
