using Serilog;
using System.Web;
using System.Web.Mvc;

namespace MIBELOR.OTX.ExAuthWS2
{
    /// <summary>
    /// Lets a request through when it comes from this machine or from a local administrator, as permitted.
    /// </summary>
    public class AuthAttribute : AuthorizeAttribute
    {
        #region Properties

        /// <summary>
        /// True to let requests from this machine through.
        /// </summary>
        public bool PermitLocalhost { get; set; }

        /// <summary>
        /// True to let requests of local administrators through.
        /// </summary>
        public bool PermitLocalAdmin { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Checks whether the request is permitted.
        /// </summary>
        /// <param name="httpContext">The context of the request.</param>
        /// <returns>True if the request is permitted, otherwise false.</returns>
        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            using (Log.Logger.TraceMethodCall())
            {
                // Either permission alone lets the request through, and with both flags false
                // every request is refused. IsLocal is read only when PermitLocalhost is set, and
                // the role only when PermitLocalAdmin is set.
                return (this.PermitLocalhost && httpContext.Request.IsLocal)
                    || (this.PermitLocalAdmin && httpContext.User.IsInRole(@"BUILTIN\Administrators"));
            }
        }

        #endregion Methods
    }
}
