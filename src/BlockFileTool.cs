/*
 * Static entry point over one shared BlockFileAccess. When a container is active, path-based calls
 * act on the block named by the path's file name; otherwise they fall back to the ordinary file
 * system at that path. isBlockFile records whether a container was opened through this class: Open
 * sets it for any file that opens, and OpenExistFile sets it only when the first block parsed as a
 * WDFBlockFile or an XVWDFBlockFile. The generic ReadFile and WriteFile add a JSON layer through
 * JsonHelper on top of the byte-level calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using MelviRix.Log;

namespace MelviRix.BlockFile
{
    public class BlockFileTool
    {
        private static BlockFileAccess blockFile = new BlockFileAccess();
        /// <summary>
        /// Close leaves this flag unchanged, so most calls also check blockFile.IsFileOpened before
        /// using the container.
        /// </summary>
        private static bool isBlockFile = false;

        public static bool Open(string path)
        {
            bool ret = blockFile.Open(path);
            if (ret)
            {
                isBlockFile = true;
            }
            return ret;
        }

        /// <summary>
        /// Returns true whenever an existing file opened, even if it was then closed because block
        /// 0 is not of a recognised kind; in that case later calls fall through to the file system.
        /// </summary>
        public static bool OpenExistFile(string path)
        {
            bool ret = File.Exists(path) && blockFile.Open(path);
            if (ret)
            {
                // WDFBlockFile and XVWDFBlockFile each derive directly from BlockFile and not from
                // one another, so both type tests are needed.
                isBlockFile = (blockFile.GetFileNameList().Count > 0) && ((blockFile.GetBlock(0) as WDFBlockFile != null) || (blockFile.GetBlock(0) as XVWDFBlockFile != null));
                if (!isBlockFile)
                {
                    blockFile.Close();
                }
            }
            return ret;
        }

        public static void Close(bool truncate = false)
        {
            if (isBlockFile)
            {
                blockFile.Close(truncate);
            }
        }

        public static List<string> GetFileNameList()
        {
            return blockFile.GetFileNameList();
        }

        /// <summary>
        /// Inside a container, only the file name part of filePath is compared, exactly and
        /// case-sensitively, with the block names; the directory part is ignored.
        /// </summary>
        public static bool IsFileExist(string filePath)
        {
            bool ret = false;
            if (isBlockFile && blockFile.IsFileOpened)
            {
                List<string> list = GetFileNameList();
                string fileName = GetFileName(filePath);
                ret = list.Contains(fileName);
            }
            else
            {
                ret = File.Exists(filePath);
            }
            return ret;
        }

        /// <summary>
        /// Inside a container this matches on extension alone, ignoring case; outside one it checks
        /// the exact path.
        /// </summary>
        public static bool IsFileExistByExtName(string filePath)
        {
            bool ret = false;
            if (isBlockFile && blockFile.IsFileOpened)
            {
                string fileExtName = Path.GetExtension(filePath).ToLower();
                ret = GetFileNameList().Where(f => Path.GetExtension(f).ToLower() == fileExtName).Count() > 0;
            }
            else
            {
                ret = File.Exists(filePath);
            }
            return ret;
        }

        /// <summary>
        /// Returns the first block name whose extension equals ext ignoring case, or null. ext must
        /// include the leading dot, because Path.GetExtension returns it that way.
        /// </summary>
        public static string FindFile(string ext)
        {
            return GetFileNameList().Where(f => Path.GetExtension(f).ToLower() == ext.ToLower()).FirstOrDefault();
        }

        /// <summary>
        /// Inside a container this only drops the block from the list. Outside one it deletes the
        /// file; File.Delete does not throw for a missing file, so that case still returns true.
        /// </summary>
        public static bool DeleteFile(string filePath)
        {
            bool ret = false;
            if (isBlockFile && blockFile.IsFileOpened)
            {
                ret = blockFile.DeleteBlock(GetFileName(filePath));
            }
            else
            {
                try
                {
                    File.Delete(filePath);
                    ret = true;
                }
                catch
                {
                }
            }
            return ret;
        }

        public static bool PrepareWriteFrom(int blockIndex)
        {
            bool ret = false;
            if (isBlockFile)
            {
                ret = blockFile.PrepareWriteFrom(blockIndex);
            }
            return ret;
        }

        public static bool ReadData(string filePath, out byte[] data)
        {
            data = null;
            bool ret = false;
            if (isBlockFile && blockFile.IsFileOpened)
            {
                ret = blockFile.ReadBlock(GetFileName(filePath), out data);
            }
            else
            {
                try
                {
                    data = File.ReadAllBytes(filePath);
                    ret = true;
                }
                catch
                {
                }
            }
            return ret;
        }

        /// <summary>
        /// Inside a container only the extension of filePath is used, and the first block with that
        /// extension is read.
        /// </summary>
        public static bool ReadDataByExtName(string filePath, out byte[] data)
        {
            data = null;
            bool ret = false;
            if (isBlockFile && blockFile.IsFileOpened)
            {
                string fileName = FindFile(Path.GetExtension(filePath));
                if(!string.IsNullOrEmpty(fileName))
                {
                    ret = blockFile.ReadBlock(fileName, out data);
                }
            }
            else
            {
                try
                {
                    data = File.ReadAllBytes(filePath);
                    ret = true;
                }
                catch
                {
                }
            }
            return ret;
        }

        /// <summary>
        /// obj starts as a new T, so a failed read still hands back a default instance. On success
        /// the bytes are decoded as UTF-8 JSON.
        /// </summary>
        public static bool ReadFile<T>(string filePath, out T obj) where T : new()
        {
            obj = new T();
            byte[] dat = null;
            bool ret = ReadData(filePath, out dat);
            if (ret && dat != null)
            {
                ret = JsonHelper.JsonStringToObject<T>(Encoding.UTF8.GetString(dat), out obj);
            }
            return ret;
        }

        public static bool ReadFileByExtName<T>(string filePath, out T obj) where T : new()
        {
            obj = new T();
            byte[] dat = null;
            bool ret = ReadDataByExtName(filePath, out dat);
            if (ret && dat != null)
            {
                ret = JsonHelper.JsonStringToObject<T>(Encoding.UTF8.GetString(dat), out obj);
            }
            return ret;
        }

        /// <summary>
        /// Extracts the block named by filePath's file name into filePath itself; outside a
        /// container nothing happens.
        /// </summary>
        public static bool ReadFile(string filePath)
        {
            bool ret = false;
            if (isBlockFile)
            {
                ret = blockFile.ReadBlock(GetFileName(filePath), filePath);
            }
            return ret;
        }

        /// <summary>
        /// The UTF-8 JSON bytes go through the byte overload, so they land in a block or a disk
        /// file by the same rule.
        /// </summary>
        public static bool WriteFile<T>(string filePath, T obj)
        {
            bool ret = false;
            string jsonStr = "";
            if (JsonHelper.ObjectToJsonString<T>(obj, out jsonStr))
            {
                byte[] dat = Encoding.UTF8.GetBytes(jsonStr);
                ret = WriteFile(filePath, dat);
            }
            return ret;
        }

        /// <summary>
        /// Copies the disk file at filePath into a new block named by its file name, written at the
        /// container's current position.
        /// </summary>
        public static bool WriteFile(string filePath)
        {
            bool ret = false;
            if (isBlockFile)
            {
                ret = blockFile.WriteBlock(GetFileName(filePath), filePath);
            }
            return ret;
        }

        /// <summary>
        /// Outside a container, an existing file is deleted and then rewritten. Null data makes
        /// WriteAllBytes throw, which is caught and gives false; inside a container, WriteBlock
        /// returns false for null data.
        /// </summary>
        public static bool WriteFile(string filePath, byte[] data)
        {
            bool ret = false;
            if (isBlockFile && blockFile.IsFileOpened)
            {
                ret = blockFile.WriteBlock(GetFileName(filePath), data);
            }
            else
            {
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    File.WriteAllBytes(filePath, data);
                    ret = true;
                }
                catch
                {
                }
            }
            return ret;
        }

        public static void Flush()
        {
            if (isBlockFile && blockFile.IsFileOpened)
            {
                blockFile.Flush();
            }
        }

        /// <summary>
        /// Uses its own read-only stream, so the shared container is not involved. A file shorter
        /// than the head leaves zeros in the buffer, and a missing or unreadable file gives false.
        /// </summary>
        public static bool IsXVWDFFile(string filePath)
        {
            bool ret = false;
            try
            {
                using (Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] headBuf = new byte[BlockFile.BlockHeadSize];
                    stream.Read(headBuf, 0, BlockFile.BlockHeadSize);
                    ret = BlockFileAccess.IsWDFFile(headBuf) && BlockFileAccess.IsXVWDFFile(headBuf);
                }
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Uses a separate BlockFileAccess so the shared one is left alone. Returns true only for a
        /// file that passes both signature checks, opens, and holds more than one parsed block.
        /// </summary>
        public static bool IsiPQWDFFile(string filePath)
        {
            bool ret = false;
            BlockFileAccess wdfFile = new BlockFileAccess();
            ret = IsXVWDFFile(filePath);
            if(ret)
            {
                ret = File.Exists(filePath) && wdfFile.Open(filePath);
            }
            if(ret)
            {
                ret = wdfFile.GetFileNameList().Count > 1;
            }
            if(wdfFile.IsFileOpened)
            {
                wdfFile.Close();
            }
            return ret;
        }

        private static string GetFileName(string filePath)
        {
            return Path.GetFileName(filePath);
        }
    }
}
