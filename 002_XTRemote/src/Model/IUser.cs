using System;
using System.ComponentModel;
using System.Net;
using XTRemote.Core;

namespace XTRemote.Model
{
    /// <summary>
    /// Represents an interface to a connected XT user.
    /// </summary>
    public interface IUser : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the local username.
        /// </summary>
        MAC Username { get; }

        /// <summary>
        /// Gets the remote username.
        /// </summary>
        MAC? Buddy { get; }

        /// <summary>
        /// Gets a value indicated whether this <see cref="IUser" /> is connected.
        /// </summary>
        bool IsOnline { get; }

        /// <summary>
        /// Gets a value indicated whether <see cref="Username" /> exists.
        /// </summary>
        bool BuddyExists { get; }

        /// <summary>
        /// Gets the time of the lastest user activity.
        /// </summary>
        DateTime? LastAction { get; }


        /// <summary>
        /// Gets the <see cref="IPAddress" />.
        /// </summary>
        IPAddress Host { get; }
    }
}
