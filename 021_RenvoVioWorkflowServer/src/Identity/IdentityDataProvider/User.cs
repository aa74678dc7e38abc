/*
 * Represents a user from the identity data, builds the login from the domain fields, and gives the
 * class value equality. Two users are equal when their runtime types match and Email, Uid,
 * DomainLogin, Name, Domain and the ordered groups are equal. UseDomainPrefixInLogin is not
 * compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.WorkflowServer.Identity.IdentityDataProvider
{
    public class User
    {
        public string Email { get; set; }
        public string Uid { get; set; }
        public string DomainLogin { get; set; }
        public string Name { get; set; }
        public string Domain { get; set; }
        public bool UseDomainPrefixInLogin { get; set; }

        public string Login
        {
            get
            {
                // With the flag set, Domain LAB and DomainLogin jdoe give LAB\jdoe. Without it the
                // result is just jdoe.
                return UseDomainPrefixInLogin
                    ? Domain + "\\" + DomainLogin
                    : DomainLogin;
            }
        }

        public IEnumerable<string> Groups { get; set; } = new List<string>();

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            return obj.GetType() == this.GetType() && Equals((User) obj);
        }

        public override int GetHashCode()
            => HashCode.Combine(Email, Uid, DomainLogin, Name, Domain,
                Groups?.Aggregate(0, (hash, group) => HashCode.Combine(hash, group)) ?? 0);

        public static bool operator ==(User left, User right) 
            => Equals(left, right);

        public static bool operator !=(User left, User right) 
            => !Equals(left, right);

        /// <summary>
        /// Groups are compared element by element in order, so the same groups in another order
        /// make two users unequal.
        /// </summary>
        private bool Equals(User other) 
            => string.Equals(Email, other.Email) && string.Equals(Uid, other.Uid) &&
               string.Equals(DomainLogin, other.DomainLogin)
               && string.Equals(Name, other.Name) && string.Equals(Domain, other.Domain) &&
               Groups.SequenceEqual(other.Groups);
    }
}
