using System;

namespace XTRemote.Model
{
    /// <summary>
    /// Provides an interface for objects containing deatils about a data connection.
    /// </summary>
    public interface IConnection
    {
        /// <summary>
        /// Gets the MAC address.
        /// </summary>
        Core.MAC MAC { get; }

        /// <summary>
        /// Gets or sets the full name.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        string Username { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// Gets or sets the XMPP password.
        /// </summary>
        string XmppPassword { get; set; }

        /// <summary>
        /// Gets a value indicated whether this <see cref="IConnection" /> is connected.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Gets a value indicated whether this <see cref="IConnection" /> is in progress of connecting or disconnecting.
        /// </summary>
        bool IsConnecting { get; }

        /// <summary>
        /// Gets the WAN address.
        /// </summary>
        Uri Address { get; }
    }
}
