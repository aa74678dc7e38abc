/*
 * Holds the connection settings for one directory server together with its user and group search
 * configuration. The setters return the same instance, so SetAuth, SetUsersSource and
 * SetGroupsSource can be chained after the constructor.
 */
using System;

namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin
{
    public sealed class ActiveDirectorySource
    {
        private UsersSource _userSource;
        private GroupSource _groupSource;
        
        public string Name { get; }
        public string Host { get; }
        public int Port { get; }
        
        /// <summary>
        /// Throws when no users configuration has been set, including after SetUsersSource(null),
        /// so a missing configuration surfaces on first read instead of as a null.
        /// </summary>
        public UsersSource UsersSource
        {
            get
            {
                if (_userSource == null)
                    throw new Exception("Fill user's config");
                return _userSource;
            }
        }
        
        public GroupSource GroupSource
        {
            get
            {
                if (_groupSource == null)
                    throw new Exception("Fill group's config");
                return _groupSource;
            }
        }

        public bool IsSecureConnection { get; }
        /// <summary>
        /// Starts true, and only SetAuth clears it; assigning User or Password directly leaves it
        /// unchanged.
        /// </summary>
        public bool IsAnonymous { get; private set; } = true;
            
        public string User { get; set; }
        public string Password { get; set; }

        public ActiveDirectorySource(string name, string host, int port, bool isSecureConnection = false)
        {
            Name = name;
            Host = host;
            Port = port;
            IsSecureConnection = isSecureConnection;
            _groupSource = null;
            _userSource = null;
        }
            
        /// <summary>
        /// Marks the source as authenticated even when user or password is null or empty.
        /// </summary>
        public ActiveDirectorySource SetAuth(string user, string password)
        {
            IsAnonymous = false;
            User = user;
            Password = password;
            return this;
        }
            
        public ActiveDirectorySource SetUsersSource(UsersSource source)
        {
            _userSource = source;
            return this;
        }
            
        public ActiveDirectorySource SetGroupsSource(GroupSource source)
        {
            _groupSource = source;
            return this;
        }
    }
}
