namespace Welsabex.App.Shell;

/// <summary>
/// The release mark: a small file in the app's local data folder that names the newest release
/// that has opened this workspace, as MAJOR.MINOR.PATCH.
/// </summary>
public sealed class ReleaseMarkFile(string path)
{
    public string Path { get; } = path;

    public static ReleaseMarkFile Default() => new(System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welsabex", "release-mark"));

    public RecordedRelease Read()
    {
        string text;
        try
        {
            text = File.ReadAllText(Path).Trim();
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return RecordedRelease.None.Instance;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new RecordedRelease.Unreadable(ex.Message);
        }

        return ReleaseVersion.Parse(text) is { } version
            ? new RecordedRelease.At(version)
            : new RecordedRelease.Unreadable($"The release mark holds \"{text}\", which is not MAJOR.MINOR.PATCH.");
    }

    /// <summary>Clears the mark, so the next check levels it to the running version.</summary>
    public Task<ResetOutcome> ResetAsync()
    {
        try
        {
            Write(RecordedRelease.None.Instance);
            return Task.FromResult<ResetOutcome>(ResetOutcome.Reset.Instance);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult<ResetOutcome>(new ResetOutcome.NotReset(ex.Message));
        }
    }

    /// <summary>Records a release, or removes the mark for <see cref="RecordedRelease.None"/>.</summary>
    internal void Write(RecordedRelease release)
    {
        if (release is RecordedRelease.At at)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(Path, at.Version.ToString());
        }
        else if (File.Exists(Path))
        {
            File.Delete(Path);
        }
    }
}
