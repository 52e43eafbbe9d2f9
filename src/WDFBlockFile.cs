/*
 * Parses a block whose 64-byte head is followed by a chain of sub-blocks, each starting with a
 * 4-character ASCII mark and a 64-bit length. ReadHeader walks the chain until the mark FeND and
 * sums the head plus every sub-block size into BlockSize. It leaves the stream after the last
 * sub-block, so the container scan continues from there. Head byte 4 decides whether the lengths
 * are byte-swapped.
 */
using MelviRix.Log;
using System;
using System.IO;
using System.Text;

namespace MelviRix.BlockFile
{
    class WDFBlockFile : BlockFile
    {
        /// <summary>
        /// Set when head byte 4 equals 0x40; otherwise each sub-block length is byte-reversed
        /// before use.
        /// </summary>
        private bool isLittleEndian = false;

        public WDFBlockFile() : base()
        { }

        public override bool ReadHeader(BinaryReader reader)
        {
            bool ret = false;
            try
            {
                BlockPos = reader.BaseStream.Position;
                byte[] headBuf = reader.ReadBytes(BlockHeadSize);

                // The name is the first four head bytes read as ASCII.
                BlockName = Encoding.ASCII.GetString(headBuf, 0, 4);
                isLittleEndian = headBuf[4] == 0x40;

                Int64 nTotalSize = BlockHeadSize;
                string blockMark = "";
                Int64 blockSize = 0;
                // Without a FeND mark, the loop ends only when reading past the data throws, and
                // ReadHeader then returns false.
                do
                {
                    ReadSubBlock(reader, out blockMark, out blockSize);
                    nTotalSize += blockSize;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Read subblock, block type:{0}, block size:{1} in WDFBlockFile.ReadHeader()", blockMark, blockSize));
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

        /// <summary>
        /// Each sub-block spans 12 header bytes, plus its stored length, plus 4 more bytes, and the
        /// stream is moved past all of it. Example: a stored length of 100 gives blockSize 116 and
        /// a further seek of 104 after the 12-byte header.
        /// </summary>
        private void ReadSubBlock(BinaryReader reader, out string blockMark, out Int64 blockSize)
        {
            blockSize = 0;
            blockMark = "";

            byte[] headBuf = reader.ReadBytes(12);
            blockSize += 12;
            blockMark = Encoding.ASCII.GetString(headBuf, 0, 4);
            Int64 subSize = BitConverter.ToInt64(headBuf, 4);
            if (!isLittleEndian)
            {
                subSize = ReverseBytes(subSize);
            }
            blockSize += subSize + 4;
            reader.BaseStream.Seek(blockSize - 12, SeekOrigin.Current);
        }

        /// <summary>
        /// Reverses the byte order of a 64-bit value by round-tripping it through its byte array.
        /// </summary>
        static Int64 ReverseBytes(Int64 value)
        {
            return BitConverter.ToInt64(ReverseBytes(BitConverter.GetBytes(value)), 0);
        }

        static byte[] ReverseBytes(byte[] value)
        {
            int number_of_bytes = value.Length;

            byte[] output_bytes = new byte[number_of_bytes];

            for (int i = 0; i < number_of_bytes; i++)
            {
                output_bytes[i] = value[number_of_bytes - i - 1];
            }

            return output_bytes;
        }
    }
}
