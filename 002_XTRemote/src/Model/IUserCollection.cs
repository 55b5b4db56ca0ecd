using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;

namespace XTRemote.Model
{
    /// <summary>
    /// Represents the interface to an collection of users.
    /// </summary>
    public interface IUserCollection :
        IReadOnlyCollection<IUser>,
        INotifyCollectionChanged,
        INotifyPropertyChanged
    {
        /// <summary>
        /// Gets a value identicating whether this <see cref="IUserCollection" /> is busy.
        /// </summary>
        bool IsBusy { get; }

        /// <summary>
        /// Refreshes the collection.
        /// </summary>
        void Update();

        /// <summary>
        /// Removes an user synchroneously.
        /// </summary>
        /// <param name="user">The user to remove</param>
        /// <returns>True if the user was removed successfully.</returns>
        bool RemoveUser(IUser user);

        /// <summary>
        /// Removes an user asynchronously.
        /// </summary>
        /// <param name="user">Teh user to remove</param>
        /// <returns>True if the user was removed successfully.</returns>
        Task<bool> RemoveUserAsync(IUser user);
    }
}
