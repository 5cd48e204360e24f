namespace Garvibex.Converter.Tests;

/// <summary>A test class with a temporary folder of its own, deleted after each test.</summary>
public abstract class FolderTest : IDisposable
{
    protected static readonly CancellationToken None = CancellationToken.None;
    protected readonly string folder = Directory.CreateTempSubdirectory("garvibex-tests-").FullName;

    public void Dispose() => Directory.Delete(folder, true);
}
