/*
 * Tests AppUpdateClient and AppUpdateCoordinator against an UpdateService stub that serves as
 * HttpClient's message handler, so releases published to it come back through the client's HTTP
 * calls. Each test instance gets a fresh temp folder where installers are downloaded and
 * state.json is kept. A new client on the same folder therefore sees earlier state. Check
 * throttling follows the injected utcNow clock, while the once-a-day prompt follows the DateOnly
 * passed to each call.
 */
using DrariLia.Core;
using DrariLia.Stubs;

namespace DrariLia.Core.Tests;

public class UpdateTests
{
    readonly UpdateService service = new();
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    static readonly DateOnly Today = new(2026, 12, 14);

    /// <summary>
    /// Leaving now as null keeps the client's default clock.
    /// </summary>
    AppUpdateClient Client(Func<DateTimeOffset>? now = null) => new(new HttpClient(service), service.Origin, "production", folder, utcNow: now);

    [Fact]
    public async Task CoordinatorPreparesAndPresentsOnceADay()
    {
        service.Publish(new("1.1.0", [1, 2, 3], "Fixes"));
        service.Publish(new("1.2.0", [4, 5, 6, 7], "New features"));
        // The beta release sits on another channel than the "production" one this client asks for,
        // so 1.2.0 is the newest release presented.
        service.Publish(new("9.0.0", [8], "Beta", Channel: "beta"));
        var presented = new List<PreparedAppUpdate>();
        Task Present(PreparedAppUpdate update) { presented.Add(update); return Task.CompletedTask; }
        await new AppUpdateCoordinator(Client()).CheckAsync("1.0.0", () => Today, () => true, Present, CancellationToken.None);
        var update = Assert.Single(presented);
        Assert.Equal("1.2.0", update.Release.LatestVersion);
        // The prepared file holds exactly the bytes published for 1.2.0.
        Assert.Equal(new byte[] { 4, 5, 6, 7 }, File.ReadAllBytes(update.Path));
        Assert.True(AppVersion.IsNewer(update.Release.LatestVersion, "1.0.0"));
        // The prompt date is kept in state.json, so a new client does not present again today.
        await new AppUpdateCoordinator(Client()).CheckAsync("1.0.0", () => Today, () => true, Present, CancellationToken.None);
        Assert.Single(presented);
        // The next day a fresh client presents again, so the stored date only suppresses repeats
        // on the same day.
        await new AppUpdateCoordinator(Client()).CheckAsync("1.0.0", () => Today.AddDays(1), () => true, Present, CancellationToken.None);
        Assert.Equal(2, presented.Count);
    }

    [Fact]
    public async Task ChecksAreThrottledAndOnlyNewerReleasesCount()
    {
        service.Publish(new("1.2.0", [1], "Notes"));
        var now = DateTimeOffset.UnixEpoch;
        var client = Client(() => now);
        // The current version equals the latest one, so the check returns null; it still starts
        // the throttle window.
        Assert.Null(await client.CheckAsync("1.2.0", Today, CancellationToken.None));
        now += TimeSpan.FromSeconds(20);
        // 20 seconds after the first check the client refuses with 40 seconds left, so checks must
        // be 60 seconds apart: 60 − 20 = 40.
        var error = await Assert.ThrowsAsync<TimeoutException>(() => client.CheckAsync("1.0.0", Today, CancellationToken.None));
        Assert.Equal("Check again in 40 seconds.", error.Message);
        now += MediaSourcePolicy.AppUpdate.RefreshInterval;
        Assert.Equal("1.2.0", (await client.CheckAsync("1.0.0", Today, CancellationToken.None))!.LatestVersion);
        // Versions compare by number: "1.2" equals "1.2.0", an unparsable side gives false, and
        // 1.10 beats 1.9.9 although it sorts lower as text.
        Assert.False(AppVersion.IsNewer("1.2", "1.2.0"));
        Assert.False(AppVersion.IsNewer("2.0.0-beta", "not a version"));
        Assert.True(AppVersion.IsNewer("1.10", "1.9.9"));
    }

    [Fact]
    public async Task AChecksumMismatchOrInvalidReleaseLeavesNoInstaller()
    {
        service.Publish(new("1.2.0", [1, 2], "Notes"));
        var client = Client();
        var release = (await client.CheckAsync("1.0.0", Today, CancellationToken.None))!;
        var path = await client.PrepareAsync(release, CancellationToken.None);
        // Preparing the same release twice returns the same path.
        Assert.Equal(path, await client.PrepareAsync(release, CancellationToken.None));
        File.Delete(path);
        // A well-formed checksum that does not match the download.
        var wrong = release with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => client.PrepareAsync(wrong, CancellationToken.None));
        // After the failed download only state.json remains, so a rejected installer is not left
        // in the folder.
        Assert.DoesNotContain(Directory.GetFiles(folder), f => !f.EndsWith("state.json"));
        // Valid rejects a non-https URL, a download that is not an .exe, and any other platform.
        Assert.False((release with { DownloadUrl = "http://updates.test/a.exe" }).Valid);
        Assert.False((release with { DownloadUrl = "https://updates.test/a.zip" }).Valid);
        Assert.False((release with { Platform = "macos" }).Valid);
        // A malformed checksum is rejected with InvalidDataException too.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.PrepareAsync(release with { Sha256 = "xyz" }, CancellationToken.None));
    }
}
