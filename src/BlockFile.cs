/*
 * Reads and writes one block of a block-structured file: a 64-byte head whose first 48 bytes hold
 * the name and whose offset 48 holds the block's total size as a 64-bit integer, followed by the
 * payload. ReadHeader records where the block starts, decodes the head and seeks past the payload,
 * so repeated calls walk the file block by block. Read later seeks back to the payload and
 * restores the caller's stream position. Write emits the head with a provisional size, then the
 * payload, then seeks back to patch the real size, and leaves the stream at the block's end.
 */
using System;
using System.IO;
using System.Text;

using MelviRix.Log;

namespace MelviRix.BlockFile
{
    internal class BlockFile
    {
        private const int BlockNameSize = 48;
        /// <summary>
        /// Offset of the 64-bit size inside the head, right after the 48-byte name field; bytes 56
        /// to 63 of the head are written as zero.
        /// </summary>
        private const int BlockSizePos = 48;
        /// <summary>
        /// BlockSize counts the head, so a block carrying N payload bytes has BlockSize N + 64.
        /// </summary>
        public const int BlockHeadSize = 64;

        public string BlockName { get; set; }
        public long BlockSize { get; set; }
        /// <summary>
        /// Stream offset of the block's head, set by ReadHeader or Write; Read uses it to locate
        /// the payload.
        /// </summary>
        public long BlockPos { get; set; }

        public BlockFile()
        {
            BlockName = "%%%%%%%%";
            BlockSize = 0;
            BlockPos = 0;
        }

        /// <summary>
        /// Returns true only when the stored size is at least the head size, and then leaves the
        /// stream at the block's end, ready for the next head. Example: a head at offset 0 with
        /// size 164 means 100 payload bytes, and the stream ends at 164.
        /// </summary>
        public virtual bool ReadHeader(BinaryReader reader)
        {
            bool ret = false;
            try
            {
                BlockPos = reader.BaseStream.Position;
                byte[] buf = reader.ReadBytes(BlockHeadSize);

                byte[] nameBuf = new byte[BlockNameSize];
                // Only the first 48 bytes form the name. If fewer than 64 bytes remain in the
                // file, this copy throws and the catch returns false.
                Array.Copy(buf, nameBuf, BlockNameSize);
                BlockName = GetStrFromUtf8ByteArray(nameBuf, Encoding.Unicode);
                // 块大小包括 Block Head，所以块大小不能小于 BlockHeadSize。
                BlockSize = BitConverter.ToInt64(buf, BlockSizePos);
                if (BlockSize >= BlockHeadSize)
                {
                    // 跳到自定义块尾
                    reader.BaseStream.Seek(BlockSize - BlockHeadSize, SeekOrigin.Current);
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ret = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to ReadHeader in FileBlock. Exception:{0}", ex.ToString()));
            }
            return ret;
        }

        /// <summary>
        /// Copies the BlockSize - 64 payload bytes that follow the head. It needs BlockPos and
        /// BlockSize set by ReadHeader or Write, and it saves and restores the stream position so a
        /// caller that is scanning or appending is not moved.
        /// </summary>
        public bool Read(BinaryReader reader, out byte[] data)
        {
            bool ret = false;
            data = null;
            try
            {
                long pos = reader.BaseStream.Position;
                reader.BaseStream.Seek(BlockPos + BlockHeadSize, SeekOrigin.Begin);
                data = reader.ReadBytes((int)(BlockSize - BlockHeadSize));
                reader.BaseStream.Seek(pos, SeekOrigin.Begin);
                ret = true;
            }
            catch (Exception ex)
            {
                ret = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to Read in FileBlock. Exception:{0}", ex.ToString()));
            }
            return ret;
        }

        /// <summary>
        /// Writes at the writer's current position. The size field is first written with the old
        /// BlockSize, which is 0 for a new block, and patched once the payload is written. Example:
        /// starting at offset 200 with 10 data bytes, the stream ends at 274 and BlockSize becomes
        /// 74.
        /// </summary>
        public bool Write(BinaryWriter writer, string id, byte[] data)
        {
            bool ret = false;
            try
            {
                BlockPos = writer.BaseStream.Position;

                // 写入文件块头，UTF8编码
                byte[] nameBuf = GetUtf8BytesFromStr(id, Encoding.Unicode, BlockNameSize, 32);
                // Decoding the stored bytes back gives the name exactly as ReadHeader would later
                // produce it, so name lookups match.
                BlockName = GetStrFromUtf8ByteArray(nameBuf, Encoding.Unicode);

                writer.Write(nameBuf);
                for(int i=nameBuf.Length; i<BlockNameSize; i++)
                {
                    writer.Write((byte)0);
                }

                // 文件块总大小
                byte[] buf = BitConverter.GetBytes(BlockSize);
                writer.Write(buf);
                // Zero fills bytes 56 to 63, completing the 64-byte head.
                buf = BitConverter.GetBytes((Int64)0);
                writer.Write(buf);

                // 写入文件数据
                writer.Write(data);
                long curPos = writer.BaseStream.Position;

                // 重新计算 Block Size
                BlockSize = curPos - BlockPos;
                // Seek back into this block's head to overwrite the provisional size.
                writer.BaseStream.Seek(BlockPos + BlockSizePos, SeekOrigin.Begin);
                buf = BitConverter.GetBytes(BlockSize);
                writer.Write(buf);

                // Return to the block's end so that the next Write appends after it.
                writer.BaseStream.Seek(curPos, SeekOrigin.Begin);
                ret = true;
            }
            catch (Exception ex)
            {
                ret = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to Write in FileBlock. Exception:{0}", ex.ToString()));
            }
            return ret;
        }
        
        /// <summary>
        /// Always returns exactly size bytes. The string is cut to its last maxLength characters,
        /// encoded with encoding and converted to UTF-8; shorter results are zero-padded and longer
        /// ones keep their last size bytes. An empty string gives all zeros. Example: if the last
        /// 32 characters take 60 UTF-8 bytes, bytes 12 to 59 are kept.
        /// </summary>
        private byte[] GetUtf8BytesFromStr(string UniStr, Encoding encoding, int size, int maxLength)
        {
            byte[] retBuf = new byte[size];
            int curNum = 0;

            byte[] utf8Buf = null;
            if(UniStr.Length > 0)
            {
                if(UniStr.Length > maxLength) 
                {
                    UniStr = UniStr.Substring(UniStr.Length - maxLength, maxLength);
                }

                byte[] uniBuf = new byte[encoding.GetByteCount(UniStr)];

                if (maxLength > UniStr.Length)
                {
                    maxLength = UniStr.Length;
                }

                encoding.GetBytes(UniStr, 0, maxLength, uniBuf, 0);
                utf8Buf = Encoding.Convert(encoding, Encoding.UTF8, uniBuf);

                curNum = utf8Buf.Length;
            }

            if (curNum < size)
            {
                if (utf8Buf != null && curNum > 0)
                {
                    Array.Copy(utf8Buf, retBuf, curNum);
                }
                for (int i = curNum; i < size; i++)
                {
                    retBuf[i] = 0;
                }
            }
            else
            {
                Array.Copy(utf8Buf, curNum - size, retBuf, 0, size);
            }

            return retBuf;
        }
        
        /// <summary>
        /// Converts UTF-8 bytes to encoding, decodes them and cuts at the first NUL to drop the
        /// zero padding. Because the check is &gt; 0, a result that begins with NUL is returned
        /// uncut.
        /// </summary>
        private string GetStrFromUtf8ByteArray(byte[] utf8ByteArray, Encoding encoding)
        {
            byte[] byte_array = Encoding.Convert(Encoding.UTF8, encoding, utf8ByteArray);
            string UnicodeString = encoding.GetString(byte_array);
            if (UnicodeString.IndexOf('\0') > 0)
            {
                UnicodeString = UnicodeString.Substring(0, UnicodeString.IndexOf('\0'));
            }
            return UnicodeString;
        }
    }
}
