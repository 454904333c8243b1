using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace QuateNo.Pw.Tests;

/// <summary>
/// Tests that set environment variables run one at a time in this collection.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class EnvironmentCollection
{
    public const string Name = "Environment";
}

/// <summary>
/// Moves LocalApplicationData (XDG_DATA_HOME on Linux) to a new temporary folder and sets the
/// given variables; all are put back on Dispose.
/// </summary>
public sealed class TestEnvironment : IDisposable
{
    private readonly List<(string name, string? value)> _saved = new();
    public string DataHome { get; } = Directory.CreateTempSubdirectory("quateno-test-").FullName;
    public string AppData => Path.Combine(DataHome, "QuateNo");

    public TestEnvironment(params (string name, string? value)[] variables)
    {
        Set("XDG_DATA_HOME", DataHome);
        foreach (var (name, value) in variables) Set(name, value);
    }

    private void Set(string name, string? value)
    {
        _saved.Add((name, Environment.GetEnvironmentVariable(name)));
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>
    /// Finds a folder of the repository from the test's output folder.
    /// </summary>
    public static string RepositoryPath(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, relative))) return Path.Combine(dir.FullName, relative);
        throw new DirectoryNotFoundException(relative);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(DataHome, recursive: true);
    }
}
