/*
 * Keeps one profile per tenant under the user's local application data folder, encrypted with
 * Windows DPAPI for the current user with tenant-specific entropy, and keeps the selected tenant
 * id in a plain file. Read loads and validates a stored profile, or creates and saves a new one.
 * Save and Select both write through a temporary file followed by a move.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Taltedex;

internal sealed class ProfileStore
{
    private readonly string root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Taltedex");

    internal Profile Read(Tenant tenant)
    {
        var path = Path.Combine(root, $"{tenant.Id}.dat");
        if (File.Exists(path))
        {
            // Unprotect needs the same entropy and scope as Save, so a file written for another
            // tenant or user fails here and the exception propagates.
            var serialised = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(tenant),
                DataProtectionScope.CurrentUser);
            try
            {
                var loaded = JsonSerializer.Deserialize<Profile>(serialised);
                // The Hwid must be exactly 16 lowercase hex characters; the decrypted bytes are
                // wiped whether the check passes or throws.
                if (loaded is not null && Regex.IsMatch(loaded.Hwid, "^[0-9a-f]{16}$"))
                    return loaded;
                throw new UserError("Не удалось прочитать сохранённый профиль проекта.");
            }
            finally { CryptographicOperations.ZeroMemory(serialised); }
        }
        var created = Profile.Create();
        Save(tenant, created);
        return created;
    }

    internal void Save(Tenant tenant, Profile profile)
    {
        var serialised = JsonSerializer.SerializeToUtf8Bytes(profile);
        try
        {
            var encrypted = ProtectedData.Protect(serialised, Entropy(tenant),
                DataProtectionScope.CurrentUser);
            WriteAtomic($"{tenant.Id}.dat", encrypted);
        }
        finally { CryptographicOperations.ZeroMemory(serialised); }
    }

    internal int SelectedIndex()
    {
        var path = Path.Combine(root, "project");
        // Returns -1 when the file is missing or its text matches no tenant id exactly, so even a
        // trailing newline gives -1.
        return File.Exists(path)
            ? Array.FindIndex(Tenant.All, tenant => tenant.Id == File.ReadAllText(path))
            : -1;
    }

    internal void Select(Tenant tenant) =>
        WriteAtomic("project", Encoding.UTF8.GetBytes(tenant.Id));

    private static byte[] Entropy(Tenant tenant) => Encoding.UTF8.GetBytes($"Taltedex/{tenant.Id}");

    private void WriteAtomic(string name, byte[] value)
    {
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, name);
        var temporary = path + ".new";
        try
        {
            File.WriteAllBytes(temporary, value);
            // The move replaces the target in one step; the finally delete removes a leftover .new
            // after a failed write and finds nothing once the move succeeded.
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }
}
