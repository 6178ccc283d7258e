/*
 * Checks Attachments.MoveUp, which carries files from the legacy folder into the attachments root.
 * A file only in the legacy folder is moved, an identical file already in the root is dropped from
 * the legacy side, and a file that differs stays in both places and is reported in Kept.
 */
using Trail.Data;
using Xunit;

namespace Trail.Tests.Data;

/// <summary>Moving the files of the older place up into the attachments root.</summary>
public sealed class AttachmentsTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("trail-attach-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    private void Put(string place, string relative, string text)
    {
        // Root and Legacy return full paths, and Path.Combine drops everything before a rooted
        // segment, so here place replaces _home; _home only counts for a relative place.
        var file = Path.Combine(_home, place, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    [Fact]
    public void MovingUpMovesNewFilesLetsGoOfSameOnesAndKeepsDifferentOnes()
    {
        var root = Attachments.Root(_home, Path.Combine(_home, "shared"));
        var legacy = Attachments.Legacy(Path.Combine(_home, "shared"));
        Put(legacy, "PARA/Ziele/a.pdf", "new");
        Put(legacy, "Finanzen/b.pdf", "same");
        Put(root, "Finanzen/b.pdf", "same");
        Put(legacy, "c.pdf", "old");
        Put(root, "c.pdf", "other");

        var done = Attachments.MoveUp(root, legacy);

        Assert.Equal((1, 1), (done.Moved, done.Same));
        Assert.Equal([Path.Combine(legacy, "c.pdf")], done.Kept);
        Assert.Equal("new", File.ReadAllText(Attachments.Locate(root, legacy, "PARA/Ziele/a.pdf")!));
        Assert.False(File.Exists(Path.Combine(legacy, "Finanzen", "b.pdf")));
        Assert.Equal("other", File.ReadAllText(Attachments.Locate(root, legacy, "c.pdf")!));
        Assert.Equal("old", File.ReadAllText(Path.Combine(legacy, "c.pdf")));
    }
}
