/*
 * Plain data holder with no logic, for one signed-in user. It puts the request's identity
 * (Username, AuthenticationType, IsAuthenticated, IsWindowsUser) together with directory account
 * fields: the names, email, SID, account and principal names, and DomainName.
 */
namespace MIBELOR.OTX.ExAuthWS2.Models
{
    public class UserModel
    {
        #region Properties

        public string Username { get; set; }

        public string AuthenticationType { get; set; }

        public bool IsAuthenticated { get; set; }

        public bool IsWindowsUser { get; set; }

        public string DisplayName { get; set; }

        public string Givenname { get; set; }

        public string Middlename { get; set; }

        public string Surname { get; set; }

        public string Description { get; set; }

        public string DistinguishedName { get; set; }

        public string EmailAddress { get; set; }

        public string Sid { get; set; }

        public string SamAccountName { get; set; }

        public string UserPrincipalName { get; set; }

        public string DomainName { get; set; }

        #endregion Properties
    }
}
