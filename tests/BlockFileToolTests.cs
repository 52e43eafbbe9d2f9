/*
 * Exercises the static BlockFileTool through its whole container cycle: Open or OpenExistFile a
 * container, store files, byte arrays or objects as named blocks, list, read, find and delete
 * them, then Close. Every test class derives from TempFolderTest, which gives each test a fresh
 * folder and closes the tool afterwards, because the open container is shared static state.
 * Further tests build %WDF and XVWDF heads byte by byte to check that existing data files are
 * opened, appended to and read back. Error-path tests check what failed writes, extraction and odd
 * heads leave behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using Xunit;

// BlockFileTool is static: its tests must not run in parallel with each other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelviRix.BlockFile.Tests
{
    /// <summary>
    /// A plain two-property object that ObjectsAndBytes stores with WriteFile and compares property
    /// by property after reading it back.
    /// </summary>
    public class Settings
    {
        public string Name { get; set; }
        public int Count { get; set; }
    }

    // Each test works in its own temp folder and leaves no container open.
    public abstract class TempFolderTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own uniquely named
        /// folder under the system temp directory.
        /// </summary>
        protected readonly string dir = Directory.CreateTempSubdirectory("blockfile").FullName;

        /// <summary>
        /// Writes the text and returns the full path, which the tests pass to WriteFile as a source
        /// file.
        /// </summary>
        protected string MakeFile(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Close runs before the folder is deleted, so no container stays open into the next test
        /// while its file is removed.
        /// </summary>
        public void Dispose()
        {
            BlockFileTool.Close();
            Directory.Delete(dir, true);
        }
    }

    public class JobTests : TempFolderTest
    {
        [Fact]
        public void PackListExtractDelete()
        {
            string container = Path.Combine(dir, "pack.WDF");
            string[] names = { "a.txt", "b.zip", "c.docx" };
            // Each source holds "content of " plus its own name, so a block read back under the
            // wrong name would fail the byte comparison.
            string[] files = names.Select(n => MakeFile(n, "content of " + n)).ToArray();
            string outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;

            Assert.True(BlockFileTool.Open(container));
            Assert.All(files, f => Assert.True(BlockFileTool.WriteFile(f)));
            // The list keeps write order.
            Assert.Equal(names, BlockFileTool.GetFileNameList());
            foreach (string name in names)
            {
                // The destination sits in another folder, so the block is picked by the path's
                // file name alone, such as "a.txt".
                Assert.True(BlockFileTool.ReadFile(Path.Combine(outDir, name)));
                Assert.Equal(File.ReadAllBytes(Path.Combine(dir, name)), File.ReadAllBytes(Path.Combine(outDir, name)));
            }
            // The full source path is passed, and "b.zip" is dropped by its file name.
            Assert.True(BlockFileTool.DeleteFile(files[1]));
            Assert.Equal(new[] { "a.txt", "c.docx" }, BlockFileTool.GetFileNameList());
            BlockFileTool.Close();

            // DeleteFile only drops the block from the open list; its bytes stay, so it is listed again.
            Assert.True(BlockFileTool.Open(container));
            Assert.Equal(names, BlockFileTool.GetFileNameList());
        }

        [Fact]
        public void ObjectsAndBytes()
        {
            Settings settings = new Settings { Name = "probe", Count = 3 };
            byte[] data = { 1, 2, 3, 250 };
            Assert.True(BlockFileTool.Open(Path.Combine(dir, "obj.WDF")));
            Assert.True(BlockFileTool.WriteFile(Path.Combine(dir, "settings.json"), settings));
            Assert.True(BlockFileTool.WriteFile(Path.Combine(dir, "raw.bin"), data));
            // With a container open, writing bytes to a path stores a block and creates no file on
            // disk.
            Assert.False(File.Exists(Path.Combine(dir, "raw.bin")));

            Assert.True(BlockFileTool.ReadFile(Path.Combine(dir, "settings.json"), out Settings read));
            Assert.Equal(("probe", 3), (read.Name, read.Count));
            // Lookup by extension ignores case and the rest of the name, so "other.JSON" finds the
            // block stored as settings.json.
            Assert.True(BlockFileTool.ReadFileByExtName("other.JSON", out read));
            Assert.Equal(("probe", 3), (read.Name, read.Count));
            Assert.True(BlockFileTool.ReadData("raw.bin", out byte[] back));
            Assert.Equal(data, back);
            Assert.True(BlockFileTool.ReadDataByExtName("other.bin", out back));
            Assert.Equal(data, back);
            Assert.Equal("raw.bin", BlockFileTool.FindFile(".BIN"));
            Assert.True(BlockFileTool.IsFileExist("raw.bin"));
            // IsFileExist needs the exact stored name, while the ByExtName form matches any block
            // with that extension.
            Assert.False(BlockFileTool.IsFileExist("other.bin"));
            Assert.True(BlockFileTool.IsFileExistByExtName("other.json"));
            Assert.False(BlockFileTool.IsFileExistByExtName("other.txt"));
        }

        [Fact]
        public void RewriteFromBlock()
        {
            string container = Path.Combine(dir, "rewrite.WDF");
            Assert.True(BlockFileTool.Open(container));
            Assert.True(BlockFileTool.WriteFile("a.txt", Encoding.ASCII.GetBytes("first")));
            Assert.True(BlockFileTool.WriteFile("b.txt", Encoding.ASCII.GetBytes("second")));
            Assert.True(BlockFileTool.WriteFile("c.txt", Encoding.ASCII.GetBytes("third")));
            BlockFileTool.Close();

            Assert.True(BlockFileTool.Open(container));
            // Block 0 (a.txt) is kept; the next write replaces blocks from index 1 on, so b.txt
            // and c.txt leave the list.
            Assert.True(BlockFileTool.PrepareWriteFrom(1));
            Assert.True(BlockFileTool.WriteFile("d.txt", Encoding.ASCII.GetBytes("new")));
            Assert.Equal(new[] { "a.txt", "d.txt" }, BlockFileTool.GetFileNameList());
            // Close(true) cuts the file after the last written block, dropping the old bytes of
            // b.txt and c.txt.
            BlockFileTool.Close(true);

            // Each block is a 64-byte head plus its data: a.txt holds "first" (5 bytes), d.txt
            // holds "new" (3), so 64 + 5 + 64 + 3 = 136.
            Assert.Equal(64 + 5 + 64 + 3, new FileInfo(container).Length);
            Assert.True(BlockFileTool.Open(container));
            Assert.Equal(new[] { "a.txt", "d.txt" }, BlockFileTool.GetFileNameList());
            Assert.True(BlockFileTool.ReadData("d.txt", out byte[] back));
            Assert.Equal("new", Encoding.ASCII.GetString(back));
        }

        // A %WDF head: 64 bytes with the byte-order flag at 4, then sub-blocks (mark, 8-byte size, size + 4 bytes) up to FeND.
        // WDFBlockFile reads the sizes as they are when the flag is 0x40, and byte-reversed otherwise.
        [Theory]
        [InlineData(0x40)]
        [InlineData(0x00)]
        public void WdfDataFile(byte byteOrderFlag)
        {
            MemoryStream head = new MemoryStream();
            head.Write(Encoding.ASCII.GetBytes("%WDF"));
            head.WriteByte(byteOrderFlag);
            // SetLength zero-fills the head up to 64 bytes, and the position moves to its end so
            // the sub-blocks follow it.
            head.SetLength(64);
            head.Position = 64;
            // DATA writes 4 + 8 + 24 bytes and FeND writes 4 + 8 + 4, so the file is 64 + 36 + 16
            // = 116 bytes.
            foreach ((string mark, long size) in new[] { ("DATA", 20L), ("FeND", 0L) })
            {
                byte[] sizeBuf = BitConverter.GetBytes(size);
                // With flag 0 the size is written byte-reversed, matching how WDFBlockFile reads
                // it.
                if (byteOrderFlag != 0x40)
                {
                    Array.Reverse(sizeBuf);
                }
                head.Write(Encoding.ASCII.GetBytes(mark));
                head.Write(sizeBuf);
                head.Write(new byte[size + 4]);
            }
            string wdf = Path.Combine(dir, "data.wdf");
            File.WriteAllBytes(wdf, head.ToArray());
            // Nothing is written at offset 32, so this head is not taken as XVWDF.
            Assert.False(BlockFileTool.IsXVWDFFile(wdf));

            Assert.True(BlockFileTool.OpenExistFile(wdf));
            // The existing data shows up as a single block named "%WDF".
            Assert.Equal(new[] { "%WDF" }, BlockFileTool.GetFileNameList());
            Assert.True(BlockFileTool.WriteFile("result.txt", Encoding.ASCII.GetBytes("ok")));
            BlockFileTool.Close();

            Assert.True(BlockFileTool.OpenExistFile(wdf));
            // After reopening, the written block is listed behind the existing data.
            Assert.Equal(new[] { "%WDF", "result.txt" }, BlockFileTool.GetFileNameList());
            Assert.True(BlockFileTool.ReadData("result.txt", out byte[] back));
            Assert.Equal("ok", Encoding.ASCII.GetString(back));
            Assert.True(BlockFileTool.ReadData("%WDF", out back));
            // The "%WDF" block is everything after the 64-byte head, here 52 bytes.
            Assert.Equal(head.ToArray().Skip(64), back);

            // A read leaves the write position where it was: the block after the one read stays.
            Assert.True(BlockFileTool.WriteFile("more.txt", Encoding.ASCII.GetBytes("more")));
            Assert.True(BlockFileTool.ReadData("result.txt", out back));
            Assert.Equal("ok", Encoding.ASCII.GetString(back));
        }

        // An XVWDF head: %WDF, its own size as Int32 at 4, XVWDF at 32; then sub-blocks up to FeND, sizes as they are.
        [Fact]
        public void XvwdfDataFile()
        {
            // The head size recorded at offset 4 is 100, and FeND at 100 takes 4 + 8 + 4 bytes, so
            // the buffer is 116 bytes.
            byte[] buf = new byte[100 + 16];
            Encoding.ASCII.GetBytes("%WDF").CopyTo(buf, 0);
            BitConverter.GetBytes(100).CopyTo(buf, 4);
            Encoding.ASCII.GetBytes("XVWDF").CopyTo(buf, 32);
            Encoding.ASCII.GetBytes("FeND").CopyTo(buf, 100);
            string xv = Path.Combine(dir, "data.wdf");
            File.WriteAllBytes(xv, buf);

            Assert.True(BlockFileTool.IsXVWDFFile(xv));
            Assert.False(BlockFileTool.IsiPQWDFFile(xv));
            Assert.True(BlockFileTool.OpenExistFile(xv));
            Assert.True(BlockFileTool.ReadData("%WDF", out byte[] back));
            // As with the %WDF test, the block starts right after the 64-byte head: bytes 64 to
            // 115.
            Assert.Equal(buf.Skip(64), back);
            Assert.True(BlockFileTool.WriteFile("result.txt", Encoding.ASCII.GetBytes("ok")));
            BlockFileTool.Close();
            // The same file now passes IsiPQWDFFile, which it failed before the block was written
            // and the container closed.
            Assert.True(BlockFileTool.IsiPQWDFFile(xv));
        }

        [Fact]
        public void NoContainerFallsBackToDisk()
        {
            string notWdf = Path.Combine(dir, "plain.blk");
            // The path has no WDF extension, yet Open still succeeds and a block is written into
            // the file.
            Assert.True(BlockFileTool.Open(notWdf));
            Assert.True(BlockFileTool.WriteFile("a.txt", new byte[] { 1 }));
            BlockFileTool.Close();

            // Its result is not asserted: the test only checks that no blocks are listed
            // afterwards.
            BlockFileTool.OpenExistFile(notWdf);
            Assert.Empty(BlockFileTool.GetFileNameList());
            Assert.True(BlockFileTool.ReadData(notWdf, out byte[] back));
            // A read by the file's own path falls back to disk: 65 bytes, one 64-byte block head
            // plus the single data byte.
            Assert.Equal(64 + 1, back.Length);
            string other = Path.Combine(dir, "other.bin");
            // Writing to a path that is not a block puts a real file on disk.
            Assert.True(BlockFileTool.WriteFile(other, new byte[] { 7 }));
            Assert.True(BlockFileTool.IsFileExist(other));
            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(other));
        }

        [Fact]
        public void LongNameKeepsItsLast32Characters()
        {
            // The name is 38 characters long, so the stored name drops its first six.
            string longName = "measurement_2022-03-02_171941_729.json";
            string container = Path.Combine(dir, "names.WDF");
            Assert.True(BlockFileTool.Open(container));
            Assert.True(BlockFileTool.WriteFile(longName, new byte[] { 1 }));
            BlockFileTool.Close();

            Assert.True(BlockFileTool.Open(container));
            Assert.Equal(new[] { longName.Substring(longName.Length - 32) }, BlockFileTool.GetFileNameList());
        }
    }

    public class ErrorPathTests : TempFolderTest
    {
        [Fact]
        public void MissingSourceFileLeavesContainerIntact()
        {
            string container = Path.Combine(dir, "c.WDF");
            Assert.True(BlockFileTool.Open(container));
            Assert.True(BlockFileTool.WriteFile(MakeFile("a.txt", "a")));
            // A missing source file and null data both return false and add no block.
            Assert.False(BlockFileTool.WriteFile(Path.Combine(dir, "missing.txt")));
            // The cast picks the byte-array overload rather than the object one.
            Assert.False(BlockFileTool.WriteFile("b.txt", (byte[])null));
            Assert.Equal(new[] { "a.txt" }, BlockFileTool.GetFileNameList());
            BlockFileTool.Close();

            Assert.True(BlockFileTool.Open(container));
            Assert.Equal(new[] { "a.txt" }, BlockFileTool.GetFileNameList());
        }

        [Fact]
        public void ExtractOverLongerFileLeavesNoTail()
        {
            Assert.True(BlockFileTool.Open(Path.Combine(dir, "c.WDF")));
            Assert.True(BlockFileTool.WriteFile("a.txt", Encoding.ASCII.GetBytes("AAAA")));
            string dst = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "out")).FullName, "a.txt");
            File.WriteAllText(dst, "0123456789");
            // The destination is longer than the block, and after extraction no trailing "456789"
            // remains.
            Assert.True(BlockFileTool.ReadFile(dst));
            Assert.Equal("AAAA", File.ReadAllText(dst));
        }

        [Fact]
        public void DeleteFileAfterCloseDeletesFromDisk()
        {
            Assert.True(BlockFileTool.Open(Path.Combine(dir, "c.WDF")));
            // With no container open, DeleteFile removes the file from disk.
            BlockFileTool.Close();
            string plain = MakeFile("plain.txt", "p");
            Assert.True(BlockFileTool.DeleteFile(plain));
            Assert.False(File.Exists(plain));
        }

        // A head whose size is below the 64-byte head itself is refused.
        [Fact]
        public void HeadSmallerThanItselfFailsToOpen()
        {
            string container = Path.Combine(dir, "bad.WDF");
            // Sixty-four zero bytes give a head whose size field reads 0, below the 64-byte head,
            // so Open returns false.
            File.WriteAllBytes(container, new byte[64]);
            Assert.False(BlockFileTool.Open(container));
        }
    }
}
