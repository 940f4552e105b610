// Stand-in for IIS's Windows authentication, which Mono does not implement (every request is anonymous there).
// A request without credentials gets 401 with a Basic challenge, as IIS challenges with Negotiate;
// Basic credentials "DOMAIN\user:any password" make the request's user an authenticated WindowsPrincipal
// named "DOMAIN\user", who is no local administrator. No password is checked.
// After a request that changed the site's Web.config, the application restarts, as IIS restarts it. That request's
// answer waits until the unload has begun and Mono's server has let go of the old application (DomainUnload), and
// the unload waits a little for that answer: Mono drops the requests that reach an application while it unloads.
// The module registers itself from bin/ (no line in Web.config); stubs/run.sh puts it there.
using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;

[assembly: PreApplicationStartMethod(typeof(WindowsAuthentication.WindowsAuthenticationModule), "Register")]

namespace WindowsAuthentication
{
    public class WindowsAuthenticationModule : IHttpModule
    {
        // The uid of "nobody": the identity's token under Mono, so that the user is no local administrator.
        private const int NobodyUid = 65534;

        private static readonly ManualResetEvent Unloading = new ManualResetEvent(false);

        public static void Register()
        {
            AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
            {
                Unloading.Set();
                Thread.Sleep(500);
            };
            HttpApplication.RegisterModule(typeof(WindowsAuthenticationModule));
        }

        public void Init(HttpApplication application)
        {
            string webConfig = Path.Combine(HttpRuntime.AppDomainAppPath, "Web.config");

            application.BeginRequest += (sender, e) => application.Context.Items[this] = File.GetLastWriteTimeUtc(webConfig);
            application.AuthenticateRequest += (sender, e) => Authenticate(application);
            application.EndRequest += (sender, e) =>
            {
                if (application.Response.StatusCode == 401)
                {
                    application.Response.AddHeader("WWW-Authenticate", "Basic realm=\"ExAuthWS2\"");
                }

                if (!File.GetLastWriteTimeUtc(webConfig).Equals(application.Context.Items[this]))
                {
                    HttpRuntime.UnloadAppDomain();
                    Unloading.WaitOne(TimeSpan.FromSeconds(10));
                }
            };
        }

        public void Dispose()
        {
        }

        private static void Authenticate(HttpApplication application)
        {
            string authorization = application.Request.Headers["Authorization"];
            // Only Basic is accepted, so a Negotiate or NTLM header also gets 401. IIS Windows
            // authentication accepts those schemes.
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                application.Response.StatusCode = 401;
                application.CompleteRequest();
                return;
            }

            string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
            string userName = credentials.Split(':')[0];
            application.Context.User = new WindowsPrincipal(new SignedInIdentity(userName));
        }

        private class SignedInIdentity : WindowsIdentity
        {
            private readonly string name;

            public SignedInIdentity(string name)
                : base(new IntPtr(NobodyUid), "Basic", WindowsAccountType.Normal, true)
            {
                this.name = name;
            }

            public override string Name => this.name;
        }
    }
}
