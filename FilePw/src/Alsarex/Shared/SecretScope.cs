/*
 * Chooses whether a stored secret is bound to one Windows user or machine-wide.
 */
using System.Security.Cryptography;

namespace Alsarex.Shared
{
    // Where the key lives
    internal enum SecretScope
    {
        CurrentUser,   // tied to this Windows login
        LocalMachine   // any user on this PC
    }
}
