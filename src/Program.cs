/*
 * Runs a manual walkthrough of the block-file API. It opens or creates a container, stores a list
 * of disk files as blocks, extracts every block into an output folder, removes two entries from
 * the block list, extracts the remaining blocks again and closes. Each loop stops at the first
 * failed call, tracked in ret.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MelviRix.BlockFile
{
    class Program
    {
        static void Main(string[] args)
        {
            string[] fileBlocks = new string[]
            {
                @"C:\FTP\33\Design Image.zip",
                @"C:\FTP\33\FileTransferUsingHttpClient-master.zip",
                @"C:\FTP\33\DAQTestSetup.exe",

                @"C:\FTP\33\PHM加密狗说明.txt",
                @"C:\FTP\33\ATS项目费用估算.docx",
                @"C:\FTP\33\自动实验平台报价.xlsx",
                @"C:\FTP\33\License_DAQTest.rtf",
                @"C:\FTP\33\paho-mqtt.js"
            };

            // New blocks are written where Open left the stream, which is the end of the last
            // parsed block, so they are appended after the existing ones.
            bool ret = BlockFileTool.Open(@"C:\FTP\33\20220302_171941_729_000.WDF");
            if (ret)
            {
                for (int i = 0; ret && i < fileBlocks.Length; i++)
                {
                    ret = BlockFileTool.WriteFile(fileBlocks[i]);
                }
                
                List<string> fileList = BlockFileTool.GetFileNameList();
                string dstPath = @"C:\FTP\1";
                for (int i = 0; ret && i < fileList.Count; i++)
                {
                    // Block names come from the container, so a name containing path parts could
                    // resolve outside dstPath; IsInsideFolder filters such names out before any
                    // file is written.
                    string dstFilePath = Path.Combine(dstPath, fileList[i]);
                    if (IsInsideFolder(dstPath, dstFilePath))
                    {
                        ret = BlockFileTool.ReadFile(dstFilePath);
                    }
                }

                // These remove list entries only, so the second pass skips those two blocks while
                // the container's bytes stay unchanged.
                BlockFileTool.DeleteFile(@"C:\FTP\33\自动实验平台报价.xlsx");
                BlockFileTool.DeleteFile(@"C:\FTP\33\DAQTestSetup.exe");

                fileList = BlockFileTool.GetFileNameList();
                dstPath = @"C:\FTP\1";
                for (int i = 0; ret && i < fileList.Count; i++)
                {
                    string dstFilePath = Path.Combine(dstPath, fileList[i]);
                    if (IsInsideFolder(dstPath, dstFilePath))
                    {
                        ret = BlockFileTool.ReadFile(dstFilePath);
                    }
                }

                // Closing without truncation keeps every byte written.
                BlockFileTool.Close();
            }
        }

        /// <summary>
        /// Both paths are normalised and a separator is appended to the folder, so that a sibling
        /// folder sharing the prefix does not match; case is ignored. Example: a base of \out\
        /// accepts \out\a.txt but rejects \out2\a.txt.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
