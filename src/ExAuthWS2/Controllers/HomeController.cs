/*
 * Issues a signed token for the signed-in user and sends the browser to a target application with
 * that token in the URL. Index settles the user name, optionally replacing a Windows account name
 * with its directory principal or account name. It then passes that name and the configured key,
 * issuer, audience, expiry and algorithm to CreateJWTTokenUtils. Finally it picks a redirect
 * target from the query string, falling back to BaseUri. Info shows the same identity and
 * directory data on a page.
 */
using MIBELOR.OTX.ExAuthWS2.Models;
using Serilog;
using System;
using System.Collections.Specialized;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;

namespace MIBELOR.OTX.ExAuthWS2.Controllers
{
	/// <summary>
	/// Both actions need an authenticated user; that identity's name is what goes into the token
	/// unless a directory lookup replaces it.
	/// </summary>
	[Authorize]
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            using (Log.Logger.TraceMethodCall())
            {
                ConfigurationModel appSettings = ConfigurationModel.FromSettings();
                NameValueCollection parameters = this.HttpContext.Request.QueryString;

                string userName = User.Identity.Name;

                // Try to use the user principal name
                WindowsIdentity windowsIdentity = User.Identity as WindowsIdentity;
                if (null != windowsIdentity)
                {
                    Log.Debug("Current user is a windows user");
                    string[] splittedName = windowsIdentity.Name.Split('\\');
                    if (splittedName.Length == 2)
                    {
                        // Any failure of the directory query, such as an unreachable domain, is
                        // swallowed, and the identity name is kept as the user name.
                        try
                        {
                            using (PrincipalContext domainContext = new PrincipalContext(ContextType.Domain, splittedName[0]))
                            using (UserPrincipal userPrincipalFilter = new UserPrincipal(domainContext))
                            {
                                userPrincipalFilter.SamAccountName = splittedName[1];

                                PrincipalSearcher searcher = new PrincipalSearcher(userPrincipalFilter);
                                var foundUser = searcher.FindOne() as UserPrincipal;

                                if (foundUser != null)
                                {
                                    userName = appSettings.UseUserPrincipalName
                                        ? foundUser.UserPrincipalName
                                        : foundUser.SamAccountName;
                                }
                            }
                        }
                        catch { }
                    }
                }

                // Create the JWT token
                Log.Information("Application is used by: {UserName}", userName);
                Log.Debug("Create JWT token");
                // Issuer and audience are passed with flags that are true only for non-blank
                // values. The algorithm is passed as its enum name, for example HS256.
                string jwtToken = CreateJWTTokenUtils.GenerateToken(appSettings.Key, userName, !string.IsNullOrWhiteSpace(appSettings.Issuer), appSettings.Issuer, !string.IsNullOrWhiteSpace(appSettings.Audience), appSettings.Audience, appSettings.TokenExpiration, appSettings.SigningAlgorithm.ToString());
                Log.Verbose("Token created for user: {UserName}", userName);

                // Check the redirect url and fallback to the default if neccessary
                Uri redirectUri;
                // BaseUri is both the fallback target and the reference host. new Uri throws for a
                // value that is not an absolute URI, which fails the request.
                UriBuilder requestedUri = new UriBuilder(appSettings.BaseUri);
                Uri baseUri = new Uri(appSettings.BaseUri);
                // The target comes from the query parameter named by RedirectParameter. When that
                // parameter is missing, TryCreate fails and BaseUri stays the target.
                if (Uri.TryCreate(parameters[appSettings.RedirectParameter], UriKind.RelativeOrAbsolute, out redirectUri))
                {
                    if (redirectUri.IsAbsoluteUri && (redirectUri.Scheme == Uri.UriSchemeHttp || redirectUri.Scheme == Uri.UriSchemeHttps))
                    {
                        if (appSettings.AcceptAll)
                        {
                            requestedUri = new UriBuilder(redirectUri);
                        }
                        else if (redirectUri.Host.Equals(baseUri.Host))
                        {
                            requestedUri = new UriBuilder(redirectUri);
                        }
                    }
                }

                // add the jwt token as a query parameter
                var uriParams = HttpUtility.ParseQueryString(requestedUri.Query);
                // Starts from the target's existing query parameters so they are kept, then sets
                // the token parameter, replacing any value of the same name.
                uriParams[appSettings.TokenParameter] = HttpUtility.UrlEncode(jwtToken);

                var redirect = requestedUri.Uri.ToString();
                Log.Debug("Redirect URI received from client: {RedirectUri}", redirect);

                if (redirect.IndexOf("#") > 0 || redirect.IndexOf("%23") > 0)
                {
                    if (redirect.IndexOf("?") > 0)
                    {
                        redirect = redirect + "&" + uriParams.ToString();
                    }
                    else
                    {
                        redirect = redirect + "?" + uriParams.ToString();
                    }
                }
                else
                {
                    // Without a fragment, the query is rebuilt from the full parameter set; for
                    // example, ?x=1 becomes ?x=1&token=...
                    requestedUri.Query = uriParams.ToString();
                    redirect = requestedUri.ToString();
                }

                Log.Information("Redirect to: {RedirectUri}", requestedUri);
                return Redirect(redirect);
            }
        }

        /// <summary>
        /// Fills a UserModel from the identity. Directory fields and IsWindowsUser are set only
        /// when the same DOMAIN\account lookup used in Index finds the account; any lookup error
        /// leaves them at their defaults.
        /// </summary>
        public ActionResult Info()
        {
            using (Log.Logger.TraceMethodCall())
            {
                Log.Information("Current user info is displayed for: {UserName}", User.Identity.Name);

                UserModel result = new UserModel();
                result.Username = User.Identity.Name;
                result.AuthenticationType = User.Identity.AuthenticationType;
                result.IsAuthenticated = User.Identity.IsAuthenticated;

                WindowsIdentity windowsIdentity = User.Identity as WindowsIdentity;
                if (null != windowsIdentity)
                {
                    string[] splittedName = windowsIdentity.Name.Split('\\');
                    if (splittedName.Length == 2)
                    {
                        try
                        {
                            using (PrincipalContext domainContext = new PrincipalContext(ContextType.Domain, splittedName[0]))
                            using (UserPrincipal userPrincipalFilter = new UserPrincipal(domainContext))
                            {
                                userPrincipalFilter.SamAccountName = splittedName[1];

                                PrincipalSearcher searcher = new PrincipalSearcher(userPrincipalFilter);
                                var foundUser = searcher.FindOne() as UserPrincipal;

                                if (foundUser != null)
                                {
                                    result.IsWindowsUser = true;
                                    result.DisplayName = foundUser.DisplayName;
                                    result.Givenname = foundUser.GivenName;
                                    result.Middlename = foundUser.MiddleName;
                                    result.Surname = foundUser.Surname;
                                    result.Description = foundUser.Description;
                                    result.DistinguishedName = foundUser.DistinguishedName;
                                    result.EmailAddress = foundUser.EmailAddress;
                                    result.Sid = foundUser.Sid.Value;

                                    result.SamAccountName = foundUser.SamAccountName;
                                    result.UserPrincipalName = foundUser.UserPrincipalName;

                                    result.DomainName = splittedName[0];
                                }
                            }
                        }
                        catch { }
                    }
                }

                return View(result);
            }
        }
    }
}
