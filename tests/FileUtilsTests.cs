/*
 * Checks the archive helpers. A folder packs into a gzip tarball beside it, named as the folder
 * plus ".tar.gz". Unpacking that archive rebuilds the folder in the same place and returns its
 * path. A third test covers the byte-level helper, which keeps a prefix of its input as it is and
 * gzips the rest.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using ExportIO;
using Xunit;

public class FileUtilsTests
{
    /// <summary>
    /// A text file at the top and a binary file in a subfolder, so the archive must keep nesting
    /// and non-text bytes.
    /// </summary>
    static string MakeFolder()
    {
        string folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "scan");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "a.txt"), "first");
        File.WriteAllBytes(Path.Combine(folder, "sub", "b.bin"), new byte[] { 0, 1, 255 });
        return folder;
    }

    static void AssertHoldsTheFolderFiles(string folder)
    {
        // Relative paths, sorted, so the check needs both files and allows no others.
        Assert.Equal(new[] { "a.txt", "sub/b.bin" },
            Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).OrderBy(f => f));
        Assert.Equal("first", File.ReadAllText(Path.Combine(folder, "a.txt")));
        Assert.Equal(new byte[] { 0, 1, 255 }, File.ReadAllBytes(Path.Combine(folder, "sub", "b.bin")));
    }

    [Fact]
    public void CompressZipFileThenUnZipFileGivesBackTheFolderFiles()
    {
        string folder = MakeFolder();
        bool done = false;
        string archive = IOFileUtils.CompressZipFile(folder, ref done);
        Assert.Equal((folder + ".tar.gz", true), (archive, done));
        // Removed, so the unpack must recreate the folder from the archive alone.
        Directory.Delete(folder, true);
        Assert.Equal(folder, IOFileUtils.UnZipFile(archive));
        AssertHoldsTheFolderFiles(folder);
    }

    [Fact]
    public void DoZipFileReplacesAnOldArchiveAndUnZipFileEmptiesTheFolderFirst()
    {
        string folder = MakeFolder();
        // A stale file where the archive goes; reading back the original files later shows that
        // DoZipFile wrote over it.
        File.WriteAllText(folder + ".tar.gz", "stale");
        string archive = IOFileUtils.DoZipFile(folder);
        // Changes made after archiving: unpacking must restore the old a.txt and drop extra.txt,
        // which shows the folder is emptied before extraction.
        File.WriteAllText(Path.Combine(folder, "a.txt"), "changed");
        File.WriteAllText(Path.Combine(folder, "sub", "extra.txt"), "extra");
        IOFileUtils.UnZipFile(archive);
        AssertHoldsTheFolderFiles(folder);
    }

    [Fact]
    public void CompressKeepsTheFirstOffsetBytesAndGzipsTheRest()
    {
        byte[] input = Enumerable.Range(0, 1000).Select(i => (byte)(i % 7)).ToArray();
        // The first 10 bytes pass through unchanged; bytes 10 to 999 form one gzip stream, read
        // back here from offset 10.
        byte[] output = IOFileUtils.Compress(input, 10);
        Assert.Equal(input.Take(10), output.Take(10));
        using var gzip = new GZipStream(new MemoryStream(output, 10, output.Length - 10), CompressionMode.Decompress);
        var rest = new MemoryStream();
        gzip.CopyTo(rest);
        Assert.Equal(input.Skip(10), rest.ToArray());
    }
}
