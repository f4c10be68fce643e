using Xunit;

/// <summary>Tests that touch AppSettings, DatabaseManager or the API share this collection.</summary>
[CollectionDefinition("Settings", DisableParallelization = true)]
public sealed class SettingsCollection;

/// <summary>A fresh application-data folder (on Linux XDG_CONFIG_HOME) for one test.</summary>
public sealed class AppData : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("notizi-test-").FullName;

    /// <summary>
    /// The variable is process-wide, so every test using this must stay in the non-parallel
    /// Settings collection.
    /// </summary>
    public AppData() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        // A folder still in use is left behind rather than failing the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
