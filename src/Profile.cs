/*
 * Defines a project profile and creates one with a random hardware id.
 */
using System.Security.Cryptography;

namespace Taltedex;

internal sealed record Profile(string Hwid, Guid? Device = null, string? Subscription = null)
{
    /// <summary>
    /// Eight random bytes become 16 lowercase hex characters, the form ProfileStore.Read accepts.
    /// </summary>
    internal static Profile Create() =>
        new(Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant());
}
