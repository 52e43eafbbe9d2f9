/*
 * Keeps one file open as a sequence of blocks, with an in-memory list of their parsed heads. Open
 * scans from the start: it peeks at each 64-byte head to choose the parser class, rewinds, and
 * lets that class's ReadHeader advance to the next block. The list then drives name lookups, reads
 * and deletions. Writes go through PrepareWriteFrom, which positions the stream and drops the list
 * entries from that point on, and then through WriteBlock, which appends at the stream position.
 * The reader, the writer and the list share one FileStream, so each operation depends on where the
 * previous one left the position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using MelviRix.Log;

namespace MelviRix.BlockFile
{
    internal class BlockFileAccess
    {
        private FileStream stream;
        private BinaryWriter binaryWriter;
        private BinaryReader binaryReader;
        /// <summary>
        /// Parsed heads in file order; indexes into this list are the block indexes that GetBlock
        /// and PrepareWriteFrom take.
        /// </summary>
        private List<BlockFile> fileBlocks = new List<BlockFile>();

        public bool IsFileOpened { get; private set; }

        public BlockFileAccess()
        {
        }

        /// <summary>
        /// Closes any previously open file first and creates the file if it is missing, so an empty
        /// file opens with no blocks. The scan stops at the first head that fails to parse; the
        /// stream is then closed and false is returned.
        /// </summary>
        public bool Open(string path)
        {
            bool ret = true;
            try
            {
                Close();
                stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                binaryWriter = new BinaryWriter(stream, Encoding.UTF8);
                binaryReader = new BinaryReader(stream, Encoding.UTF8);

                while (ret && stream.Position < stream.Length)
                {
                    byte[] headBuf = binaryReader.ReadBytes(BlockFile.BlockHeadSize);
                    // 确定文件格式
                    BlockFile block = MakeBlock(headBuf);
                    // Rewind the peeked bytes so that ReadHeader starts at the head and records
                    // the block's start as BlockPos.
                    stream.Seek(-BlockFile.BlockHeadSize, SeekOrigin.Current);
                    
                    // ReadHeader leaves the stream at the block's end, which is what advances this
                    // loop.
                    ret = block.ReadHeader(binaryReader);
                    if (ret)
                    {
                        fileBlocks.Add(block);
                    }
                }
                IsFileOpened = ret;
            }
            catch (Exception ex)
            {
                ret = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to Open in BlockFileAccess. Path:{0}, Exception:{1}", path, ex.ToString()));
            }
            // Close would skip the stream here because IsFileOpened is false, so the handle is
            // released directly.
            if (!ret && stream != null)
            {
                stream.Close();
            }
            return ret;
        }

        /// <summary>
        /// With truncate, the file is cut at the current stream position; after PrepareWriteFrom
        /// and WriteBlock calls this is the end of the last written block, so older content beyond
        /// it is dropped. The stream is touched only when the file is open.
        /// </summary>
        public void Close(bool truncate = false)
        {
            try
            {
                fileBlocks.Clear();

                if (IsFileOpened)
                {
                    IsFileOpened = false;

                    if (truncate)
                    {
                        // 删除尾部内容
                        stream.SetLength(stream.Position);
                    }

                    binaryReader.Close();
                    binaryWriter.Close();
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to Close in BlockFileAccess. Truncate:{0}, Exception:{1}", truncate, ex.ToString()));
            }
        }

        /// <summary>
        /// Flushes the writer's buffer first, then flushes the stream through to disk.
        /// </summary>
        public void Flush()
        {
            try
            {
                if (IsFileOpened)
                {
                    binaryWriter.Flush();
                    stream.Flush(true);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to Flush in BlockFileAccess. Exception:{0}", ex.ToString()));
            }
        }

        public List<string> GetFileNameList()
        {
            List<string> fileList = new List<string>();
            if (IsFileOpened)
            {
                fileBlocks.ForEach(block => fileList.Add(block.BlockName));
            }
            return fileList;
        }
        
        /// <summary>
        /// No range check; an index outside 0 to Count-1 throws from the list indexer.
        /// </summary>
        public BlockFile GetBlock(int index)
        {
            return fileBlocks[index];
        }

        /// <summary>
        /// Removes only the first block with this exact, case-sensitive name from the in-memory
        /// list. The file's bytes are left untouched, so the block is found again on the next Open
        /// unless later writes overwrite it or truncation removes it.
        /// </summary>
        public bool DeleteBlock(string fileName)
        {
            bool ret = false;
            BlockFile block = fileBlocks.Where(b => b.BlockName == fileName).FirstOrDefault();
            if (IsFileOpened && block != null)
            {
                fileBlocks.Remove(block);
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Returns false when the file is not open or no block has that name; otherwise it returns
        /// the result of the block's Read.
        /// </summary>
        public bool ReadBlock(string fileName, out byte[] data)
        {
            bool ret = false;
            data = null;
            BlockFile block = fileBlocks.Where(b => b.BlockName == fileName).FirstOrDefault();
            if (IsFileOpened && block != null)
            {
                ret = block.Read(binaryReader, out data);
            }
            return ret;
        }

        /// <summary>
        /// Extracts the block's payload to dstFilePath; File.Create replaces any existing file
        /// there.
        /// </summary>
        public bool ReadBlock(string fileName, string dstFilePath)
        {
            bool ret = false;
            BlockFile block = fileBlocks.Where(b => b.BlockName == fileName).FirstOrDefault();
            if (IsFileOpened && block != null)
            {
                byte[] dat = null;
                ret = block.Read(binaryReader, out dat);
                if(ret && dat != null)
                {
                    try
                    {
                        using (Stream fs = File.Create(dstFilePath))
                        {
                            fs.Write(dat, 0, dat.Length);
                        }
                        ret = true;
                    }
                    catch (Exception ex)
                    {
                        ret = false;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Falied to ReadData in BlockFileAccess. BlockName:{0}, dstFilePath:{1}, Exception:{2}", fileName, dstFilePath, ex.Message));
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Seeks to the head of block blockIndex and removes that block and all later ones from the
        /// list, so the following WriteBlock calls overwrite them. An index at or past Count seeks
        /// to the end of the file instead, so writes append. Example: with 5 blocks, index 2 keeps
        /// blocks 0 and 1, and writing starts at block 2's BlockPos.
        /// </summary>
        public bool PrepareWriteFrom(int blockIndex)
        {
            bool ret = false;
            if (IsFileOpened)
            {
                if (blockIndex < fileBlocks.Count)
                {
                    stream.Seek(fileBlocks[blockIndex].BlockPos, SeekOrigin.Begin);
                    fileBlocks.RemoveRange(blockIndex, fileBlocks.Count - blockIndex);
                }
                else
                {
                    stream.Seek(0, SeekOrigin.End);
                }
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Writes at the current stream position, as set by PrepareWriteFrom or the previous write.
        /// Null data returns false without writing anything.
        /// </summary>
        public bool WriteBlock(string fileName, byte[] data)
        {
            bool ret = false;

            if (IsFileOpened && data != null)
            {
                BlockFile newBlock = new BlockFile();
                ret = newBlock.Write(binaryWriter, fileName, data);
                fileBlocks.Add(newBlock);
            }
            return ret;
        }

        /// <summary>
        /// A missing source file leaves dat null, so the overload below returns false.
        /// </summary>
        public bool WriteBlock(string fileName, string srcFilePath)
        {
            byte[] dat = null;
            if (File.Exists(srcFilePath))
            {
                dat = File.ReadAllBytes(srcFilePath);
            }
            return WriteBlock(fileName, dat);
        }
        
        /// <summary>
        /// Compares the first four head bytes with fixed values; the array needs at least 4 bytes.
        /// </summary>
        public static bool IsWDFFile(byte[] header)
        {
            return header[0] == 0x25 && header[1] == 0x57 && header[2] == 0x44 && header[3] == 0x46;
        }

        /// <summary>
        /// Compares head bytes 32 to 36 with fixed values; the array needs at least 37 bytes.
        /// </summary>
        public static bool IsXVWDFFile(byte[] header)
        {
            return header[32] == 0x58 && header[33] == 0x56 && header[34] == 0x57 && header[35] == 0x44 && header[36] == 0x46;
        }

        /// <summary>
        /// Heads that pass IsWDFFile get a WDFBlockFile, or an XVWDFBlockFile when IsXVWDFFile also
        /// passes; any other head is parsed as a plain BlockFile.
        /// </summary>
        private BlockFile MakeBlock(byte[] header)
        {
            BlockFile file = null;
            if (IsWDFFile(header))
            {
                if (IsXVWDFFile(header))
                {
                    file = new XVWDFBlockFile();
                }
                else
                {
                    file = new WDFBlockFile();
                }
            }
            else
            {
                file = new BlockFile();
            }
            return file;
        }
    }
}
