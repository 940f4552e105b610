/*
 * Test fixture that runs the whole site in a separate process. It copies the project's Web.config
 * into a fresh temporary folder with the given appSettings overridden, picks a free loopback port,
 * and starts stubs/run.sh on it. It then polls until an anonymous request gets 401. Requests go
 * out with Basic credentials for the chosen user, and redirects are not followed, so tests see the
 * 302 and its Location. Dispose kills the process and deletes the folder.
 */
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIBELOR.OTX.ExAuthWS2.Tests
{
    /// <summary>
    /// Serves the site through stubs/run.sh from a temporary folder on a free loopback port, with the given settings, until disposed.
    /// </summary>
    public sealed class SiteServer : IDisposable
    {
        /// <summary>
        /// 256 ASCII characters give 256 key bytes, more than enough for HS256, HS384 and HS512.
        /// Sites and validation share this key.
        /// </summary>
        public static readonly string Key = new string('k', 256);

        private readonly Process process;
        /// <summary>
        /// Auto-redirect is off so that ReadToken can inspect the 302 Location instead of
        /// requesting the target host.
        /// </summary>
        private readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        public SiteServer(params string[] settings)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries to the first folder that holds stubs/run.sh, so the
            // tests must run from inside the repository tree.
            while (!File.Exists(Path.Combine(root, "stubs", "run.sh")))
            {
                root = Path.GetDirectoryName(root);
            }

            this.SiteDirectory = Path.Combine(Path.GetTempPath(), "ExAuthWS2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.SiteDirectory);
            XDocument config = XDocument.Load(Path.Combine(root, "src", "ExAuthWS2", "Web.config"));
            // The base URI and key come first, so a caller's pair for the same key overrides them.
            // For example, ("Key", "x") sets Key twice, and "x" wins. Single throws if a key is
            // not already an appSetting.
            settings = new[] { "RedirectURLBase", "http://app.example/base", "Key", Key }.Concat(settings).ToArray();
            for (int i = 0; i < settings.Length; i += 2)
            {
                config.Root.Element("appSettings").Elements("add").Single(e => (string)e.Attribute("key") == settings[i]).SetAttributeValue("value", settings[i + 1]);
            }

            config.Save(Path.Combine(this.SiteDirectory, "Web.config"));

            // Binding to port 0 lets the OS choose a free port. The listener is stopped straight
            // away so that the site can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            this.client.BaseAddress = new Uri($"http://127.0.0.1:{port}/");

            this.process = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(root, "stubs", "run.sh")}\" {port} \"{this.SiteDirectory}\"") { UseShellExecute = false });
            // Polls every 500 ms and fails the test after three minutes without a 401 answer.
            for (Stopwatch watch = Stopwatch.StartNew(); !this.IsStarted(); Thread.Sleep(500))
            {
                Assert.True(watch.Elapsed < TimeSpan.FromMinutes(3), "The site did not start.");
            }
        }

        public string SiteDirectory { get; }

        public string WebConfig => File.ReadAllText(Path.Combine(this.SiteDirectory, "Web.config"));

        public HttpResponseMessage Get(string path, string user = @"CORP\jdoe")
        {
            return this.Send(new HttpRequestMessage(HttpMethod.Get, path), user);
        }

        public HttpResponseMessage Post(string path, IDictionary<string, string> form, string user = @"CORP\jdoe")
        {
            return this.Send(new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(form) }, user);
        }

        /// <summary>
        /// Reads the token of a redirect's location and validates it with <see cref="Key"/> and the algorithm.
        /// </summary>
        public static JwtSecurityToken ReadToken(HttpResponseMessage response, string parameter = "token", string algorithm = "HS256")
        {
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            // Takes the parameter's value up to the next "&" or "#". For "...?x=1&token=abc", this
            // yields "abc".
            return Validate(Regex.Match(response.Headers.Location.OriginalString, $"[?&]{parameter}=([^&#]+)").Groups[1].Value, algorithm);
        }

        public static JwtSecurityToken Validate(string token, string algorithm)
        {
            // Only the signature, the listed algorithm and the lifetime are checked; issuer and
            // audience are left to the callers' assertions.
            TokenValidationParameters parameters = new TokenValidationParameters
            {
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Key)),
                ValidAlgorithms = new[] { algorithm },
                ValidateIssuer = false,
                ValidateAudience = false,
            };
            new JwtSecurityTokenHandler().ValidateToken(token, parameters, out SecurityToken validated);
            return (JwtSecurityToken)validated;
        }

        public void Dispose()
        {
            // Sends the default kill signal to the bash process and waits for it, and for the
            // process itself, before the folder is removed.
            Process.Start("kill", this.process.Id.ToString()).WaitForExit();
            this.process.WaitForExit();
            this.client.Dispose();
            Directory.Delete(this.SiteDirectory, true);
        }

        private bool IsStarted()
        {
            try
            {
                // The site counts as started once an anonymous request is challenged; refused
                // connections while it boots count as not started.
                return this.Get("/", null).StatusCode == HttpStatusCode.Unauthorized;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }

        private HttpResponseMessage Send(HttpRequestMessage request, string user)
        {
            if (user != null)
            {
                // The password part is always "x"; the server reads only the text before the first
                // colon.
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":x")));
            }

            return this.client.SendAsync(request).GetAwaiter().GetResult();
        }
    }
}
