/*
 * Represents a directory user with value equality. Equals and GetHashCode cover email, uid, domain
 * login, name, domain and the ordered group list. Login is derived from the domain and the domain
 * login.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.WorkflowServer.OpenIddict.IdentityDataProvider
{
    public class User
    {
        public string Email { get; set; }
        public string Uid { get; set; }
        public string DomainLogin { get; set; }
        public string Name { get; set; }
        public string Domain { get; set; }
        public bool UseDomainPrefixInLogin { get; set; }

        /// <summary>
        /// For example, Domain "example.com" and DomainLogin "jdoe" give "example.com\jdoe" when
        /// the prefix is on, and just "jdoe" when it is off.
        /// </summary>
        public string Login =>
            UseDomainPrefixInLogin
                ? $@"{Domain}\{DomainLogin}"
                : DomainLogin;

        public IEnumerable<string> Groups { get; set; } = new List<string>();

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Both objects must have exactly the same runtime type, so an instance of a derived
            // type never equals a base User. UseDomainPrefixInLogin is not compared.
            return obj.GetType() == this.GetType() && Equals((User) obj);
        }

        public override int GetHashCode()
        {
            // Groups is hashed by its contents in order, as Equals compares them.
            return HashCode.Combine(Email, Uid, DomainLogin, Name, Domain,
                Groups?.Aggregate(0, (hash, group) => HashCode.Combine(hash, group)) ?? 0);
        }

        public static bool operator ==(User left, User right)
        {
            // The static object.Equals returns true for two nulls and false when only one side is
            // null; otherwise it calls the override above.
            return Equals(left, right);
        }

        public static bool operator !=(User left, User right)
        {
            return !Equals(left, right);
        }

        private bool Equals(User other)
        {
            return Email == other.Email && Uid == other.Uid && DomainLogin == other.DomainLogin && Name == other.Name && Domain == other.Domain && Groups.SequenceEqual(other.Groups);
        }
    }
}
