/*
 * Four policy levels numbered 0 to 3, with Unknown as the default value 0.
 */
namespace XTRemote.Server
{
    internal enum XTPolicy
    {
        Unknown = 0,
        User = 1,
        Expert = 2,
        Admin = 3,
    }
}
