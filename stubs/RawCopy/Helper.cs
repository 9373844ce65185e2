/*
 * Stand-in for the library that copies files Windows keeps locked by reading them raw off the
 * volume. Here the files are read whole through the file system, and administrator means root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace RawCopy
{
    public static class Helper
    {
        [DllImport("libc")]
        private static extern uint geteuid();

        public static bool IsAdministrator()
        {
            return geteuid() == 0;
        }

        /// <summary>
        /// One copy per file, in the order given. An unreadable file throws, or is left out when
        /// continueOnError is true.
        /// </summary>
        public static List<RawCopyReturn> GetRawFiles(List<string> files, bool continueOnError)
        {
            var copies = new List<RawCopyReturn>();
            foreach (var file in files)
            {
                try
                {
                    copies.Add(new RawCopyReturn(file, new MemoryStream(File.ReadAllBytes(file))));
                }
                catch (Exception) when (continueOnError)
                {
                }
            }

            return copies;
        }
    }

    public class RawCopyReturn
    {
        public RawCopyReturn(string inputFilename, Stream fileStream)
        {
            InputFilename = inputFilename;
            FileStream = fileStream;
        }

        public string InputFilename { get; }

        public Stream FileStream { get; }
    }
}
