/*
 * End-to-end tests of the sign-in redirect. Each request carries Basic credentials for CORP\jdoe
 * unless told otherwise. The site is expected to answer 302 with a signed token appended to the
 * target URL. By default the target is the configured base URI; it is the redirect parameter's
 * absolute URL only when that URL's host matches the base, unless all redirects are accepted.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace MIBELOR.OTX.ExAuthWS2.Tests
{
    public class HomeControllerTests
    {
        [Fact]
        public void Index_RedirectsASignedInUserToTheBaseUriWithASignedToken()
        {
            using (SiteServer site = new SiteServer())
            {
                HttpResponseMessage response = site.Get("/");

                Assert.Equal("jdoe", SiteServer.ReadToken(response).Subject);
                Assert.Equal("http://app.example/base", response.Headers.Location.GetLeftPart(UriPartial.Path));
            }
        }

        [Fact]
        public void Index_ChallengesAnonymousUsers_FollowsAbsoluteRedirectsOnTheBaseHostOnly_AndKeepsUnknownLoginNames()
        {
            using (SiteServer site = new SiteServer())
            {
                // A null user sends no Authorization header, so the request gets 401 with the
                // Basic challenge.
                HttpResponseMessage anonymous = site.Get("/", null);
                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
                Assert.Equal("Basic", anonymous.Headers.WwwAuthenticate.Single().Scheme);

                HttpResponseMessage sameHost = site.Get("/?redirect=" + Uri.EscapeDataString("http://app.example/other?x=1"));
                SiteServer.ReadToken(sameHost);
                // The existing query is kept and the token is appended with "&". The optional
                // ":80" allows for the default port being written out.
                Assert.Matches(@"^http://app\.example(:80)?/other\?x=1&token=", sameHost.Headers.Location.OriginalString);

                HttpResponseMessage otherHost = site.Get("/?redirect=" + Uri.EscapeDataString("http://other.example/"));
                // A different host falls back to the base URI, and so does a relative value such
                // as "page".
                Assert.Equal("http://app.example/base", otherHost.Headers.Location.GetLeftPart(UriPartial.Path));

                HttpResponseMessage relative = site.Get("/?redirect=page");
                Assert.Equal("http://app.example/base", relative.Headers.Location.GetLeftPart(UriPartial.Path));

                // With a fragment, the token goes after the fragment ("#/view?token="), where a
                // client-side router that reads the fragment can find it.
                HttpResponseMessage fragment = site.Get("/?redirect=" + Uri.EscapeDataString("http://app.example/page#/view"));
                SiteServer.ReadToken(fragment);
                Assert.Matches(@"^http://app\.example(:80)?/page#/view\?token=", fragment.Headers.Location.OriginalString);

                Assert.Equal(@"CORP\nobody", SiteServer.ReadToken(site.Get("/", @"CORP\nobody")).Subject);
            }
        }

        [Fact]
        public void Index_WithAcceptAllRedirectsAndUserPrincipalName_FollowsAnyHostAndUsesTheUserPrincipalName()
        {
            // These set the Web.config keys AcceptAllRedirects and UseUserPrincipalName. The
            // subject then becomes the directory's user principal name, and any host is followed.
            using (SiteServer site = new SiteServer("AcceptAllRedirects", "True", "UseUserPrincipalName", "True"))
            {
                HttpResponseMessage response = site.Get("/?redirect=" + Uri.EscapeDataString("http://other.example/"));

                Assert.Equal("john.doe@corp.example", SiteServer.ReadToken(response).Subject);
                Assert.Equal("http://other.example/", response.Headers.Location.GetLeftPart(UriPartial.Path));
            }
        }

        [Fact]
        public void Info_ShowsTheSignedInUserAndTheDirectoryDetails()
        {
            using (SiteServer site = new SiteServer())
            {
                // The Info page must show the request identity (the name, "Basic" as
                // authentication type, the authenticated box checked) together with the
                // directory's display name, email, SID and the domain part of the login.
                string page = site.Get("/Home/Info").Content.ReadAsStringAsync().Result;

                Assert.Contains(@"CORP\jdoe", page);
                Assert.Matches(@"AuthenticationType</div>\s*<div class=""display-field"">Basic<", page);
                Assert.Matches(@"IsAuthenticated</div>\s*<div class=""display-field""><input checked=""checked""", page);
                Assert.Contains("John Doe", page);
                Assert.Contains("john.doe@corp.example", page);
                Assert.Contains("S-1-5-21-1004336348-1177238915-682003330-1105", page);
                Assert.Matches(@"DomainName</div>\s*<div class=""display-field"">CORP<", page);
            }
        }
    }
}
