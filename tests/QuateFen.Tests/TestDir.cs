namespace QuateFen.Tests;

/// A fresh temp folder, deleted on Dispose.
internal sealed class TestDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("quatefen-test-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}
