/*
 * Parses a block that starts with a leading section, whose length is a 32-bit value at head offset
 * 4, followed by the same kind of FeND-terminated sub-block chain as WDFBlockFile. ReadHeader
 * skips the leading section, walks the chain, and sets BlockSize to the section length plus every
 * sub-block size. It leaves the stream at the end of the chain, which is where the container scan
 * reads the next head.
 */
using MelviRix.Log;
using System;
using System.IO;
using System.Text;

namespace MelviRix.BlockFile
{
    class XVWDFBlockFile : BlockFile
    {
        public XVWDFBlockFile() : base()
        { }

        public override bool ReadHeader(BinaryReader reader)
        {
            bool ret = false;
            try
            {
                BlockPos = reader.BaseStream.Position;
                byte[] buf = reader.ReadBytes(BlockHeadSize);

                BlockName = Encoding.ASCII.GetString(buf, 0, 4);

                Int64 nTotalSize = 0;
                // The leading section's length includes the 64-byte head, so only the remainder is
                // skipped. Example: a value of 1024 skips 960 more bytes after the head.
                int nWDFSize = BitConverter.ToInt32(buf, 4);
                nTotalSize += nWDFSize;
                reader.BaseStream.Seek(nWDFSize - BlockHeadSize, SeekOrigin.Current);

                string blockMark = "";
                Int64 blockSize = 0;
                do
                {
                    ReadSubBlock(reader, out blockMark, out blockSize);
                    nTotalSize += blockSize;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Read subblock, block type:{0}, block size:{1} in XVWDFBlockFile.ReadHeader()", blockMark, blockSize));
                }
                while (blockMark != "FeND");

                BlockSize = nTotalSize;
                ret = true;
            }
            catch (Exception ex)
            {
                ret = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to ReadHeader in XVWDFBlockFile. Exception:{0}", ex.ToString()));
            }
            return ret;
        }

        private void ReadSubBlock(BinaryReader reader, out string blockMark, out Int64 blockSize)
        {
            blockSize = 0;
            blockMark = "";

            byte[] headBuf = reader.ReadBytes(12);
            blockSize += 12;
            blockMark = Encoding.ASCII.GetString(headBuf, 0, 4);
            // The length is read in the machine's byte order with no swap, unlike WDFBlockFile;
            // each sub-block still spans 12 + length + 4 bytes.
            Int64 subSize = BitConverter.ToInt64(headBuf, 4);
            blockSize += subSize + 4;
            reader.BaseStream.Seek(blockSize - 12, SeekOrigin.Current);
        }
    }
}
