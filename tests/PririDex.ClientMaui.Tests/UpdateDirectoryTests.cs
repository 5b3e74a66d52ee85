/*
 * Tests the update-folder helpers against a fresh temporary directory for each test. The lease
 * admits one holder at a time and becomes free again once it is disposed. The lease also reports
 * whether an installer file can be opened. The marker is written to and read from the folder as
 * one JSON file. Its version, attempt and retry checks accept only exact, well-formed values.
 */
using PririDex.ClientMaui.Services;

namespace PririDex.ClientMaui.Tests;

public sealed class UpdateDirectoryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own directory name.
    /// The "N" format gives 32 hex digits with no dashes.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "pririDex-maui-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Directory.Delete throws if the path is missing, so this check lets tests that never
        // create the directory still dispose cleanly.
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    [Fact]
    public void LeaseIsHeldByOneUpdaterUntilReleased()
    {
        // The second TryAcquire runs while the first lease is still inside its using block. It
        // returns null rather than throwing.
        using (UpdateDirectoryLease? first = UpdateDirectoryLease.TryAcquire(_directory))
        {
            Assert.NotNull(first);
            Assert.Null(UpdateDirectoryLease.TryAcquire(_directory));
        }

        using UpdateDirectoryLease? again = UpdateDirectoryLease.TryAcquire(_directory);
        Assert.NotNull(again);
    }

    [Fact]
    public void InstallerHeldOpenInTheUpdatesFolderIsNotAvailable()
    {
        using UpdateDirectoryLease lease = UpdateDirectoryLease.TryAcquire(_directory)!;
        string installer = Path.Combine(_directory, "updates", "setup.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(installer)!);
        var marker = new UpdateMarker { InstallerPath = installer };

        // FileShare.None stands for another process holding the installer open. While the stream
        // lives, IsInstallerAvailable reports false.
        using (new FileStream(installer, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.False(lease.IsInstallerAvailable(marker));
        }

        // With the stream closed the same installer counts as available again.
        Assert.True(lease.IsInstallerAvailable(marker));
        // A path under a folder that was never created also reports true, so a missing installer
        // is not treated as held.
        Assert.True(lease.IsInstallerAvailable(new UpdateMarker { InstallerPath = Path.Combine(_directory, "updates2", "setup.exe") }));
    }

    [Fact]
    public void MarkerWrittenIsReadBackAndDeleted()
    {
        Directory.CreateDirectory(_directory);
        var marker = new UpdateMarker { TargetVersion = "1.0.0.2", PreviousVersion = "1.0.0.1", Attempts = 2, AttemptId = "a1" };

        Assert.True(UpdateMarker.Write(_directory, marker));
        // Writing the same marker twice succeeds both times. The file listing below shows that
        // only update.pending.json remains, with no leftover second file.
        Assert.True(UpdateMarker.Write(_directory, marker));
        UpdateMarker? read = UpdateMarker.TryRead(_directory);

        Assert.Equal("1.0.0.2", read!.TargetVersion);
        Assert.Equal(2, read.Attempts);
        Assert.Equal(["update.pending.json"], Directory.GetFiles(_directory).Select(Path.GetFileName));
        UpdateMarker.Delete(_directory);
        // After Delete, TryRead returns null rather than throwing.
        Assert.Null(UpdateMarker.TryRead(_directory));
    }

    [Theory]
    [InlineData("1.0.0.2", "1.0.0.2", true)]
    [InlineData("1.0.0.2", "1.0.0.1", false)]
    [InlineData("", "", false)]
    public void MarkerReachedTargetOnlyOnTheSameVersion(string target, string running, bool expected)
    {
        // The third case shows that an empty target never counts as reached, even when the running
        // version is also empty.
        Assert.Equal(expected, new UpdateMarker { TargetVersion = target }.ReachedTarget(running));
    }

    [Theory]
    [InlineData("a1", "1.0.0.2", true)]
    [InlineData("a0", "1.0.0.2", false)]
    [InlineData("a1", "1.0.0.1", false)]
    public void InstallerStatusCountsOnlyForTheSameAttemptAndVersion(string attemptId, string version, bool expected)
    {
        var marker = new UpdateMarker { TargetVersion = "1.0.0.2", AttemptId = "a1" };

        // Both the attempt id and the target version must match. Either one alone gives false.
        Assert.Equal(expected, marker.MatchesStatus(attemptId, version));
    }

    [Theory]
    [InlineData("1.0.0.2", "https://host/setup.exe", true)]
    [InlineData("1.0.2", "https://host/setup.exe", false)]
    [InlineData("1.0.0.2", "ftp://host/setup.exe", false)]
    public void RetryNeedsAFourPartVersionAndAnHttpUrl(string target, string url, bool expected)
    {
        var marker = new UpdateMarker { TargetVersion = target, DownloadUrl = url };

        Assert.Equal(expected, marker.TryGetRetryDownload(out _, out _));
    }
}
