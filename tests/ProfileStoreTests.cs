/*
 * Tests ProfileStore in a temporary data folder: the chosen project survives into a new store, and
 * each project's profile is saved encrypted and readable only by that project. Data points
 * XDG_DATA_HOME at that folder, and the root field touches Data before any store is created.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Taltedex.Tests;

public class ProfileStoreTests
{
    private readonly string root = Path.Combine(Data.Folder, "Taltedex");

    [Fact]
    public void TheChosenProjectIsRemembered()
    {
        new ProfileStore().Select(Tenant.All[2]);
        Assert.Equal(2, new ProfileStore().SelectedIndex());
    }

    [Fact]
    public void ProfilesAreKeptEncryptedForTheirOwnProject()
    {
        var store = new ProfileStore();
        var profile = Profile.Create() with { Device = Guid.NewGuid(), Subscription = "https://sub.vpn-one.example/sub2/abc" };
        store.Save(Tenant.All[0], profile);

        Assert.Equal(profile, new ProfileStore().Read(Tenant.All[0]));
        Assert.DoesNotContain(profile.Hwid, Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(root, "taltedex.dat"))));
        // Project 0's file copied under project 1's name must fail to decrypt.
        File.Copy(Path.Combine(root, "taltedex.dat"), Path.Combine(root, "talnovan.dat"), true);
        Assert.Throws<CryptographicException>(() => store.Read(Tenant.All[1]));
        // A profile with an invalid hwid that decrypts fine must still be refused with a user
        // message.
        store.Save(Tenant.All[1], new Profile("not a hwid"));
        Assert.Equal("Не удалось прочитать сохранённый профиль проекта.",
            Assert.Throws<UserError>(() => store.Read(Tenant.All[1])).Message);
    }
}

internal static class Data
{
    internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "taltedex-tests");

    static Data() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
}
