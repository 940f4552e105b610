/*
 * Unit tests for AuthAttribute's decision, run without a web server. A subclass exposes the
 * protected AuthorizeCore method. Minimal HttpContextBase and HttpRequestBase subclasses supply
 * only the two inputs the check reads: Request.IsLocal, and the user's membership in
 * BUILTIN\Administrators.
 */
using System.Security.Principal;
using System.Web;
using Xunit;

namespace MIBELOR.OTX.ExAuthWS2.Tests
{
    public class AuthAttributeTests
    {
        /// <summary>
        /// Columns: permitLocalhost, permitLocalAdmin, isLocal, isAdmin, expected. For example, row
        /// four gives an administrator with PermitLocalAdmin off, so neither branch of the OR
        /// holds, and the result is false.
        /// </summary>
        [Theory]
        [InlineData(true, true, true, false, true)]
        [InlineData(true, true, false, false, false)]
        [InlineData(true, true, false, true, true)]
        [InlineData(true, false, false, true, false)]
        [InlineData(false, true, true, false, false)]
        public void AuthorizeCore_PermitsLocalRequestsAndLocalAdministratorsAsSet(bool permitLocalhost, bool permitLocalAdmin, bool isLocal, bool isAdmin, bool expected)
        {
            TestAuthAttribute attribute = new TestAuthAttribute { PermitLocalhost = permitLocalhost, PermitLocalAdmin = permitLocalAdmin };
            IPrincipal user = new GenericPrincipal(new GenericIdentity(@"CORP\jdoe"), isAdmin ? new[] { @"BUILTIN\Administrators" } : new string[0]);

            Assert.Equal(expected, attribute.Authorize(new TestContext(isLocal, user)));
        }

        /// <summary>
        /// AuthorizeCore is protected, so this wrapper is the only way the test can reach it.
        /// </summary>
        private class TestAuthAttribute : AuthAttribute
        {
            public bool Authorize(HttpContextBase context) => this.AuthorizeCore(context);
        }

        private class TestRequest : HttpRequestBase
        {
            private readonly bool isLocal;

            public TestRequest(bool isLocal) => this.isLocal = isLocal;

            public override bool IsLocal => this.isLocal;
        }

        /// <summary>
        /// Only Request and User are overridden; any other HttpContextBase member keeps the base
        /// class behaviour, which throws NotImplementedException.
        /// </summary>
        private class TestContext : HttpContextBase
        {
            private readonly HttpRequestBase request;

            public TestContext(bool isLocal, IPrincipal user)
            {
                this.request = new TestRequest(isLocal);
                this.User = user;
            }

            public override HttpRequestBase Request => this.request;

            public override IPrincipal User { get; set; }
        }
    }
}
