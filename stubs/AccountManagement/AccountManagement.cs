// Stand-in for Active Directory: the part of System.DirectoryServices.AccountManagement that HomeController uses,
// which Mono lacks. Mono loads this unsigned assembly from the site's bin/ in place of the framework's.
// The users of each domain are read from the tab-separated file that EXAUTHWS2_DIRECTORY names
// (stubs/directory.tsv, set by stubs/run.sh): one user a line, with the columns of its header.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1,
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
            this.Users = File.ReadLines(Environment.GetEnvironmentVariable("EXAUTHWS2_DIRECTORY"))
                .Skip(1)
                .Select(line => line.Split('\t'))
                .Where(columns => string.Equals(columns[0], name, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (this.Users.Count == 0)
            {
                // A domain with no lines in the file throws InvalidOperationException here. The
                // real PrincipalContext throws PrincipalServerDownException when it cannot reach
                // the domain.
                throw new InvalidOperationException("The server could not be contacted: " + name);
            }
        }

        internal List<string[]> Users { get; }

        public void Dispose()
        {
        }
    }

    public class Principal : IDisposable
    {
        internal Principal(PrincipalContext context)
        {
            this.Context = context;
        }

        internal PrincipalContext Context { get; }

        public string SamAccountName { get; set; }

        public string UserPrincipalName { get; internal set; }

        public string DisplayName { get; internal set; }

        public string Description { get; internal set; }

        public string DistinguishedName { get; internal set; }

        public SecurityIdentifier Sid { get; internal set; }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context)
            : base(context)
        {
        }

        public string GivenName { get; internal set; }

        public string MiddleName { get; internal set; }

        public string Surname { get; internal set; }

        public string EmailAddress { get; internal set; }
    }

    public class PrincipalSearcher
    {
        private readonly Principal queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            this.queryFilter = queryFilter;
        }

        /// <summary>
        /// Returns the user of the filter's domain with the filter's account name (case-insensitive), or null.
        /// </summary>
        public Principal FindOne()
        {
            string[] user = this.queryFilter.Context.Users
                .FirstOrDefault(columns => string.Equals(columns[1], this.queryFilter.SamAccountName, StringComparison.OrdinalIgnoreCase));

            return user == null ? null : new UserPrincipal(this.queryFilter.Context)
            {
                SamAccountName = user[1],
                UserPrincipalName = user[2],
                DisplayName = user[3],
                GivenName = user[4],
                MiddleName = user[5],
                Surname = user[6],
                Description = user[7],
                DistinguishedName = user[8],
                EmailAddress = user[9],
                Sid = new SecurityIdentifier(user[10]),
            };
        }
    }
}
