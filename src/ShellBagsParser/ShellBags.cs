/*
 * Opens a hive file, or raw-copies a live hive and its logs when running as administrator. It
 * replays transaction logs when the hive is dirty, picks the BagMRU root, and has RawRegistryData
 * load the tree and build paths from "Desktop". Results and counts are then exposed as properties.
 * The time zone, date format and events are static and shared by all instances. Because the
 * constructor resets the zone and format, set them after constructing and before calling
 * Initialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExtensionBlocks;
using RawCopy;
using Registry;
using Serilog;
using ServiceStack;
using ShellBagsExplorer;
using ErrorEventArgs = ShellBagsExplorer.ErrorEventArgs;

namespace ShellBagsParser
{
    public class ShellBags
    {
        /// <summary>
        /// Every new instance overwrites the shared time zone and date format, including values set
        /// beforehand.
        /// </summary>
        public ShellBags()
        {
            TimeZone = System.TimeZoneInfo.Utc;
            DatetimeFormat = "yyyy-MM-dd HH:mm:ss";
        }

        /// <summary>
        /// Reads and writes the shared format in ExtensionBlocks.Utils, so a change affects every
        /// instance.
        /// </summary>
        public static string DatetimeFormat
        {
            get { return Utils.DateTimeFormat; }
            set { Utils.DateTimeFormat = value; }
        }

        /// <summary>
        /// Copied from the static RawRegistryData counter at the end of Initialize. It counts
        /// numeric values seen at every depth.
        /// </summary>
        public int TotalShellBagsFound { get; private set; }

        /// <summary>
        /// Items reached by the path walk, including nested children.
        /// </summary>
        public int TotalShellBagsProcessed { get; private set; }

        public List<IShellBag> ShellBagItems { get; private set; }

        public string BagPath { get; set; }

        /// <summary>
        /// TimeZone to use when displaying dates. Defaults to UTC
        /// </summary>
        public static TimeZoneInfo TimeZone
        {
            get => Utils.TimeZone;
            set => Utils.TimeZone = value;
        }

        public bool IncludeDebugMessages { get; set; }

        /// <summary>
        /// Static events are raised with a null sender. Every instance's RawRegistryData forwards
        /// to them, so a handler sees every instance's messages until it is removed.
        /// </summary>
        public static event EventHandler<ErrorEventArgs> Error;

        protected static void OnError(ErrorEventArgs e)
        {
            Error?.Invoke(null, e);
        }

        public static event EventHandler<ErrorEventArgs> Info;

        protected static void OnInfo(ErrorEventArgs e)
        {
            Info?.Invoke(null, e);
        }

        /// <summary>
        /// Throws when the hive signature is wrong, when administrator rights are missing in live
        /// mode, or when a dirty hive has no logs and ignoreDirty is false. Also throws when no
        /// BagMRU key can be found. Setting ignoreDirty skips log replay even when logs exist.
        /// </summary>
        public void Initialize(string registryFilePath, bool ignoreDirty, bool isLive)
        {
            // Both static accumulators are reset, so counts and first-visit times from an earlier
            // call don't carry over.
            RawRegistryData.TotalBagsFound = 0;
            RawRegistryData.FirstVisitTimestamps.Clear();

            List<RawCopyReturn> rawFiles = null;

            string regFilePath = Path.GetDirectoryName(registryFilePath);
            string regHiveName = Path.GetFileName(registryFilePath);

            RegistryHive hive;

            if (isLive)
            {
                if (RawCopy.Helper.IsAdministrator() == false)
                {
                    throw new UnauthorizedAccessException("Administrator privileges not found!");
                }

                Log.Warning("'{HivePath}' is in use. Rerouting...", registryFilePath);

                // The hive goes first and its logs after it. The code below treats the first
                // returned file as the hive and skips it to get the logs.
                var filesToGrab = new List<string> { registryFilePath };

                var logFiles = LogFiles(regFilePath, regHiveName);
                filesToGrab.AddRange(logFiles);

                rawFiles = RawCopy.Helper.GetRawFiles(filesToGrab, false);

                hive = new RegistryHive(rawFiles.First().FileStream.ReadFully(), rawFiles.First().InputFilename);
            }
            else
            {
                // The first four bytes, read as an Int32, must equal the expected hive constant.
                // Any read failure, such as a file shorter than four bytes, is reported as "not a
                // Registry hive".
                using var fs = new FileStream(registryFilePath, FileMode.Open, FileAccess.Read);
                using var br = new BinaryReader(fs, new System.Text.ASCIIEncoding());

                try
                {
                    // Check if valid registry hive first:
                    if (br.ReadInt32() != 0x66676572)
                    {
                        throw new Exception($"'{registryFilePath}' is not a Registry hive");
                    }
                }
                catch
                {
                    throw new Exception($"'{registryFilePath}' is not a Registry hive");
                }

                hive = new RegistryHive(registryFilePath)
                {
                    RecoverDeleted = true
                };
            }

            // A hive is treated as dirty when its two sequence numbers differ. It is also dirty
            // when its checksum fails and logs are present. A bad checksum without logs is not
            // treated as dirty.
            if (hive.Header.PrimarySequenceNumber != hive.Header.SecondarySequenceNumber ||
                (hive.Header.ValidateCheckSum(false) == false && LogFiles(regFilePath, regHiveName).Count > 0))
            {
                if (string.IsNullOrEmpty(regFilePath))
                {
                    regFilePath = ".";
                }

                var logFiles = LogFiles(regFilePath, regHiveName);

                if (logFiles.Count == 0)
                {
                    // With no logs to replay, a dirty hive is fatal unless ignoreDirty is set. In
                    // that case the run continues with a warning.
                    if (ignoreDirty == false)
                    {
                        Log.Warning(
                            "Registry hive is dirty and no transaction logs were found in the same directory! LOGs should have same base name as the hive. Aborting!!");
                        throw new
                            Exception(@"Sequence numbers do not match and transaction logs were not found in the same directory as the hive. Aborting");
                    }

                    Log.Warning(
                        @"Registry hive is dirty and no transaction logs were found in the same directory. Data may be missing! Continuing anyways...");
                }
                else
                {
                    if (ignoreDirty == false)
                    {
                        // In live mode, the logs come from the raw copies already in memory, not
                        // from the locked files on disk.
                        if (rawFiles != null)
                        {
                            //live stuff
                            var tlfs = new List<TransactionLogFileInfo>();
                            foreach (RawCopyReturn rawCopyReturn in rawFiles.Skip(1).ToList())
                            {
                                //skipping the actual Registry file to only grab the LOG files
                                var tlfi = new TransactionLogFileInfo(rawCopyReturn.InputFilename,
                                    rawCopyReturn.FileStream.ReadFully());
                                tlfs.Add(tlfi);
                            }

                            hive.ProcessTransactionLogs(tlfs, true);
                        }
                        else
                        {
                            hive.ProcessTransactionLogs(logFiles, true);
                        }
                    }
                    else
                    {
                        Log.Warning(
                            @"Registry hive is dirty and transaction logs were found in the same directory, but --nl was provided. Data may be missing! Continuing anyways...");
                    }
                }
            }

            // Parsing runs only after any log replay, so the replayed data is what gets read.
            hive.ParseHive();

            var rawBagInfo = new RawRegistryData
            {
                RegistryPath = registryFilePath
            };
            rawBagInfo.Error += (_, ee) => OnError(ee);
            rawBagInfo.Info += (_, ee) => OnInfo(ee);

            //this is a valid 2 "root" path: Software\Microsoft\Windows\ShellNoRoam\BagMRU or Software\Microsoft\Windows\Shell\BagMRU (if you can find it)
            hive.RecoverDeleted = true;
            string bmru;

            // The hive type is guessed from its stored file name. A name containing "ntuser"
            // prefers ShellNoRoam and falls back to Shell. Any other hive uses the Local Settings
            // path.
            if (hive.Header.FileName.ToLower().Contains("ntuser"))
            {
                //if ntuser.dat, there are 2. Prefer ShellNoRoam
                bmru = @"Software\Microsoft\Windows\ShellNoRoam\BagMRU";
                if (hive.GetKey(@"Software\Microsoft\Windows\ShellNoRoam\BagMRU") == null)
                {
                    bmru = @"Software\Microsoft\Windows\Shell\BagMRU";
                }
            }
            else
            {
                //Local Settings\Software\Microsoft\Windows\Shell\BagMRU
                //All others are here
                bmru = @"Local Settings\Software\Microsoft\Windows\Shell\BagMRU";
            }

            // If the chosen key is missing, the first key whose name contains "BagMRU" is used
            // instead. If none exists, LoadRawRegistryData throws KeyNotFoundException.
            if (hive.GetKey(bmru) == null)
            {
                //last ditch effort
                var searchResults = hive.FindInKeyName("BagMRU", false).ToList();

                if (searchResults.Any())
                {
                    bmru = searchResults.First().Key.KeyPath;
                }
            }

            rawBagInfo.LoadRawRegistryData(hive, bmru);

            // Every top-level item's path is built on "Desktop", for example "Desktop\<value>".
            rawBagInfo.BuildAbsolutePaths(rawBagInfo.ShellBags, "Desktop");

            ShellBagItems = rawBagInfo.ShellBags;

            TotalShellBagsProcessed = rawBagInfo.TotalBagsProcessed;

            TotalShellBagsFound = RawRegistryData.TotalBagsFound;
        }

        /// <summary>
        /// Searches directory for log files based on given hive
        /// </summary>
        /// <param name="directory">Directory to search in</param>
        /// <param name="hiveName">Name of the hive, for example SYSTEM or SOFTWARE</param>
        /// <returns>All log files found matching hive name</returns>
        public static List<string> LogFiles(string directory, string hiveName)
        {
            // An empty directory means the current directory. Directory.GetFiles throws if the
            // directory doesn't exist.
            if (string.IsNullOrEmpty(directory))
            {
                directory = ".";
            }

            string[] files = Directory.GetFiles(directory);

            var qualifiedFiles = new List<string>();

            foreach (var fileName in files)
            {
                string n = Path.GetFileName(fileName);


                // Only names up to five characters longer than the hive name pass. For hive
                // "NTUSER.DAT", "NTUSER.DAT.LOG1" has length 15, exactly 10 + 5.
                if (n.Length > hiveName.Length + 5)
                {
                    continue;
                }

                if (n.StartsWith($"{hiveName}.LOG", StringComparison.OrdinalIgnoreCase) == false)
                {
                    continue;
                }

                // Whatever follows ".LOG" must be empty, "1" or "2". So "NTUSER.DAT.LOG", ".LOG1"
                // and ".LOG2" pass, and ".LOGX" is rejected.
                string ext = n.Substring(hiveName.Length + 4);

                if (ext != "" && ext != "1" && ext != "2")
                {
                    continue;
                }

                var fi = new FileInfo(fileName);
                if (fi.Length == 0)
                {
                    //this log file has no data in it. It can be skipped
                    continue;
                }

                qualifiedFiles.Add(fileName);
            }

            //order files by name
            return qualifiedFiles.OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public override string ToString()
        {
            return $"ShellBag items: {ShellBagItems?.Count ?? 0}";
        }
    }
}
