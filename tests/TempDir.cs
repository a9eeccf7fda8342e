/*
 * Gives each test its own uniquely named temp folder. Write creates any missing parent folders and
 * returns the full path, and Dispose ignores IOException so that a folder still in use does not
 * fail the test.
 */
namespace Tests;

/// <summary>A fresh folder under the temp path, removed on Dispose.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ecutests_" + Guid.NewGuid().ToString("N"))).FullName;

    public string Write(string relativePath, string content)
    {
        string full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return full;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
