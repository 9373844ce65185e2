/*
 * Walks a BagMRU key tree in a parsed hive and turns each numbered value into a shell item. The
 * MRUListEx value gives each slot its position, and each slot's subkey is loaded recursively into
 * child items. Several checks run on every item and raise warnings through Info: unmapped GUIDs,
 * unknown type IDs, unknown extension blocks, and more block signatures in the raw bytes than were
 * parsed. Parse failures go through Error. Child instances forward both events to their parent.
 * After loading, BuildAbsolutePaths joins each item's value onto its parent's path and applies
 * first-visit times. Those times, and the found counter, live in static state that every instance
 * shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Serilog;
using ExtensionBlocks;
using Registry;
using Registry.Abstractions;
using ShellBagsExplorer;

namespace ShellBagsParser
{
    /// <summary>
    /// One instance covers one BagMRU key: its MRU order, its NodeSlot and the items under it, with
    /// children nested inside those items.
    /// </summary>
    internal sealed class RawRegistryData
    {
        /// <summary>
        /// Throws KeyNotFoundException when bagPath is absent. A parent calling this for a child
        /// slot catches that exception in its own per-value handler and reports it as an Error.
        /// </summary>
        public void LoadRawRegistryData(RegistryHive registry, string bagPath)
        {
            var key = registry.GetKey(bagPath);

            if (key == null)
            {
                throw new KeyNotFoundException($"'{bagPath}' not found in '{registry.Header.FileName}'");
            }

            // The key's last write time, converted to the configured zone, is later stamped on
            // every item parsed from this key.
            BagMRULastWriteDatetime = key.LastWriteTime != null
                ? TimeZoneInfo.ConvertTime(key.LastWriteTime.Value, ShellBagsParser.ShellBags.TimeZone)
                : (DateTimeOffset?)null;

            ChildShellBags = new List<IShellBag>();

            ShellBags = new List<IShellBag>();

            MRUListEx = new Dictionary<int, int>();

            var mruList = key.Values.FirstOrDefault(t => t.ValueName == "MRUListEx");

            if (mruList != null)
            {
                // A list shorter than four bytes is ignored, so every slot in this key gets MRU
                // position -1.
                if (mruList.ValueDataRaw?.Length >= 4)
                {
                    var rawMruList = mruList.ValueDataRaw;

                    // A first entry of 0xFFFFFFFF means the list is empty. The key's write time is
                    // stored as a first-visit time, under the path starting at "BagMRU", so
                    // BuildAbsolutePaths can match it to the parent item's BagPath plus Slot. The
                    // method then returns without reading NodeSlot or any values.
                    if (BitConverter.ToUInt32(rawMruList, 0) == 0xFFFFFFFF)
                    {
                        FirstVisitTimestamps[key.KeyPath.Substring(Math.Max(0, key.KeyPath.IndexOf("BagMRU", StringComparison.Ordinal)))] = BagMRULastWriteDatetime;
                        return;
                    }
                    {
                        var mru = new Dictionary<int, int>();

                        var rawMruListIndex = 0;
                        var currentMruIndex = 0;

                        // Example: the 16 bytes 02000000 00000000 01000000 FFFFFFFF give slot 2 at
                        // position 0 here. The loop then gives slot 0 at position 1 and slot 1 at
                        // position 2, and never reads the last four bytes.
                        var shellBagSlot = BitConverter.ToInt32(rawMruList, rawMruListIndex);
                        mru[shellBagSlot] = currentMruIndex;
                        currentMruIndex += 1;
                        rawMruListIndex += 4;

                        for (; rawMruListIndex < rawMruList.Length - 4; rawMruListIndex += 4)
                        {
                            shellBagSlot = BitConverter.ToInt32(rawMruList, rawMruListIndex);

                            // A repeated slot keeps its first position, but the position counter
                            // still advances, which shifts the positions of later slots.
                            if (!mru.ContainsKey(shellBagSlot))
                            {
                                mru.Add(shellBagSlot, currentMruIndex);
                            }

                            currentMruIndex += 1;
                        }

                        MRUListEx = new Dictionary<int, int>(mru);
                    }
                }
            }

            // Load NodeSlot id for this Bag
            var nodeSlotKey = key.Values.FirstOrDefault(t => t.ValueName == "NodeSlot");

            if (nodeSlotKey != null)
            {
                // NodeSlot is parsed from the value's string form. If parsing fails, the property
                // keeps its default of 0.
                if (int.TryParse(nodeSlotKey.ValueData, out var nodeSlotVal))
                {
                    NodeSlot = nodeSlotVal;
                }
            }

            foreach (var v in key.Values)
            {
                if (v.ValueName is "MRUListEx" or "NodeSlot" or "NodeSlots")
                {
                    continue;
                }

                var intVal = -1;
                // Only values whose names parse as integers are items. The integer is the slot
                // number and also names the child subkey.
                if (!int.TryParse(v.ValueName, out intVal))
                {
                    continue;
                }

                // This counter is static, so it adds up across the whole recursive walk and across
                // every instance.
                TotalBagsFound += 1;

                try
                {
                    var val = v.ValueDataRaw;

                    // A slot missing from MRUListEx gets MRU position -1.
                    var mru = -1;
                    if (MRUListEx.ContainsKey(intVal))
                    {
                        mru = MRUListEx[intVal];
                    }

                    IShellBag bag = null;
                    try
                    {
                        bag = ProcessRawShellBag(mru, intVal, val, bagPath);

                        // The deleted flag comes from the key that holds the value, not from the
                        // slot's own subkey.
                        bag.IsDeleted = key.KeyFlags.HasFlag(RegistryKey.KeyFlagsEnum.Deleted);

                        // The slot's subkey NodeSlot overrides the item's NodeSlot. GetBagsCount
                        // uses that number to pick the matching Bags key.
                        var akey = registry.GetKey($"{bagPath}\\{bag.Slot}");

                        if (akey != null)
                        {
                            var sv = akey.Values.FirstOrDefault(r => r.ValueName == "NodeSlot");
                            if (sv != null)
                            {
                                int nsval;
                                if (int.TryParse(sv.ValueData, out nsval))
                                {
                                    bag.NodeSlot = nsval;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed parse is replaced by a ShellBagParseError holding the raw
                        // bytes, so the warning checks, timestamping and recursion below still run
                        // for this slot.
                        bag = new ShellBagParseError(intVal, mru, val, bagPath.Substring(bagPath.IndexOf(@"\BagMRU", StringComparison.Ordinal) + 1));
                        var ea = new ErrorEventArgs
                        {
                            Message = "Error parsing shellbag",
                            Detail = ex.Message,
                            MsgType = ErrorEventArgs.MsgTypeEnum.Error,
                            BagPath = bagPath,
                            GUID = bag.InternalId,
                            RawBytes = val,
                            Slot = intVal,
                            Exception = ex
                        };
                        OnError(ea);
                    }

                    // The checks below report through Info with type Warning. The item is kept
                    // either way.
                    if (bag.Value.Contains("Unmapped GUID"))
                    {
                        var ia = new ErrorEventArgs
                        {
                            Slot = intVal,
                            Message = $"Unmapped GUID in {RegistryPath}!",
                            Detail = $"A ShellBag with an unmapped GUID was found {bag.Value}. Please send the hive to support@parser.example so support can be added.",
                            BagPath = bag.BagPath,
                            GUID = bag.InternalId,
                            MsgType = ErrorEventArgs.MsgTypeEnum.Warning,
                            Exception = new Exception($"A ShellBag with an unmapped GUID {bag.Value} was found in Bagpath {bagPath}, slot {intVal}. Registry: {RegistryPath}"),
                            RawBytes = val,
                        };
                        OnInfo(ia);
                    }

                    if (bag is ShellBagUnknown)
                    {
                        var eb = new ErrorEventArgs
                        {
                            Slot = intVal,
                            Message = $"Unknown TypeID in {RegistryPath}!",
                            Detail = $"A ShellBag unknown TypeID 0x{bag.HexValue[2]:X} was found. Please send the hive to support@parser.example so support can be added.",
                            BagPath = bag.BagPath,
                            GUID = bag.InternalId,
                            MsgType = ErrorEventArgs.MsgTypeEnum.Warning,
                            Exception = new Exception($"A ShellBag with unknown TypeID 0x{bag.HexValue[2]:X} was found in Bagpath {bag.BagPath}, slot {intVal}. Registry: {RegistryPath}"),
                            RawBytes = val,
                        };
                        OnInfo(eb);
                    }

                    foreach (IExtensionBlock eBlock in bag.ExtensionBlocks)
                    {
                        if (eBlock is BeefUnknown)
                        {
                            var ec = new ErrorEventArgs
                            {
                                Slot = intVal,
                                Message = $"Unknown Extension block (0x{eBlock.Signature:X}) in {RegistryPath}!",
                                Detail = $"An extension block with signature {eBlock.Signature:X} was found. Please send the hive to support@parser.example so support can be added.",
                                BagPath = bag.BagPath,
                                GUID = bag.InternalId,
                                MsgType = ErrorEventArgs.MsgTypeEnum.Warning,
                                Exception =
                                    new Exception(
                                        $"Found unknown extension block with signature {eBlock.Signature:X} in Bagpath {bag.BagPath}, slot {intVal}. Registry: {RegistryPath}"),
                                RawBytes = val
                            };
                            OnInfo(ec);
                        }
                    }

                    // When property names mention VT_BLOB, VT_VECTOR or VT_STREAM, the raw
                    // signature scan below is skipped for this item.
                    bool vt_blobFound = false;

                    if (bag is ShellBag0X00 shellBag0X00)
                    {
                        // For a 0x00 item, only the first property store is inspected.
                        if (shellBag0X00.PropertyStores.Any())
                        {
                            var ps = shellBag0X00.PropertyStores.First().Sheets;
                            foreach (var psw in ps)
                            {
                                foreach (var propName in psw.PropertyNames.Values)
                                {
                                    if (propName.Contains("VT_BLOB") || propName.Contains("VT_VECTOR") ||
                                        propName.Contains("VT_STREAM"))
                                    {
                                        vt_blobFound = true;
                                        break;
                                    }
                                }

                                if (vt_blobFound)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else if (bag is ShellBag0X1F shellBag0X1F)
                    {
                        var ps = shellBag0X1F.PropertyStore.Sheets;
                        foreach (var psw in ps)
                        {
                            foreach (var propName in psw.PropertyNames.Values)
                            {
                                if (propName.Contains("VT_BLOB") || propName.Contains("VT_VECTOR") ||
                                    propName.Contains("VT_STREAM"))
                                {
                                    vt_blobFound = true;
                                    break;
                                }
                            }

                            if (vt_blobFound)
                            {
                                break;
                            }
                        }
                    }

                    // The item's string form is also searched, so these names count even when they
                    // appear outside the inspected property sheets.
                    var powerString = bag.ToString();

                    if (powerString.Contains("VT_BLOB")
                        || powerString.Contains("VT_VECTOR")
                        || powerString.Contains("VT_STREAM"))
                    {
                        vt_blobFound = true;
                    }

                    if (vt_blobFound == false)
                    {
                        var signatureChecker = new List<string>();

                        // If the raw bytes are null, BitConverter.ToString throws
                        // ArgumentNullException, an ArgumentException. The handler below swallows
                        // it, so the scan is skipped silently.
                        try
                        {
                            // The dashed hex string is scanned for block signatures. For example,
                            // "04-00-EF-BE" matches, which read little-endian is 0xBEEF0004.
                            // Matches do not overlap.
                            var bagString = BitConverter.ToString(val);
                            var ma = BeefSignature.Match(bagString);

                            while (ma.Success)
                            {
                                signatureChecker.Add(ma.Value);
                                ma = ma.NextMatch();
                            }

                            // Signatures nested inside a Beef000e block, and inside the items it
                            // carries, are added to the expected total before any mismatch is
                            // reported.
                            if (signatureChecker.Count > bag.ExtensionBlocks.Count)
                            {
                                //check children
                                var previous = bag.ExtensionBlocks.Count;

                                foreach (IExtensionBlock eb in bag.ExtensionBlocks)
                                {
                                    if (eb is Beef000e beef000E)
                                    {
                                        previous += beef000E.ExtensionBlocks.Count;

                                        foreach (IShellBag cbag in beef000E.Bags)
                                        {
                                            previous += cbag.ExtensionBlocks.Count;
                                        }
                                    }
                                }

                                if (signatureChecker.Count > previous)
                                {
                                    var log = new ErrorEventArgs
                                    {
                                        Slot = intVal,
                                        Message = $"Extension block count mismatch in {RegistryPath} for {bag.FriendlyName}!",
                                        Detail = "More extension block signatures were found in the ShellBag than have been processed!  Please send the hive to support@parser.example so support can be added.",
                                        BagPath = bag.BagPath,
                                        GUID = bag.InternalId,
                                        MsgType = ErrorEventArgs.MsgTypeEnum.Warning,
                                        Exception =
                                            new Exception(
                                                $"Found {signatureChecker.Count} 0xbeef extensions in {bag.BagPath} slot {intVal}: {string.Join(",", signatureChecker.Distinct().ToList())}. Type: {val[2]:X2}"),
                                        RawBytes = val
                                    };

                                    OnInfo(log);
                                }
                            }
                        }
                        catch (ArgumentException)
                        {
                        }
                    }

                    // Every item from this key gets the same timestamp: this key's last write
                    // time.
                    bag.LastWriteTime = BagMRULastWriteDatetime;
                    // An item counts as explored when the first subkey under its
                    // Bags\{NodeSlot}\Shell key has more than two values.
                    bag.HasExplored = GetBagsCount(registry, bag.NodeSlot) > 2;

                    ShellBags.Add(bag);

                    // The slot's subkey is loaded by a fresh instance that keeps the same
                    // RegistryPath for messages. Its items become children of the item just added.
                    string subKeyPath = $@"{bagPath}\{v.ValueName}";

                    var rawBagInfo = new RawRegistryData
                    {
                        RegistryPath = RegistryPath
                    };
                    // Forwarding the events means a handler attached to the top-level instance
                    // receives messages from every depth.
                    rawBagInfo.Error += (_, ee) => OnError(ee);
                    rawBagInfo.Info += (_, ee) => OnInfo(ee);

                    rawBagInfo.LoadRawRegistryData(registry, subKeyPath);

                    if (rawBagInfo.ShellBags != null)
                    {
                        // The item added just above is Last(), so children attach to the right
                        // parent.
                        ShellBags.Last().ChildShellBags = rawBagInfo.ShellBags;
                    }
                }
                catch (Exception ex)
                {
                    // GUID is empty because the failure may come before any item exists. If the
                    // child load fails, the item has already been added and keeps no children.
                    var ea = new ErrorEventArgs
                    {
                        Message = "Error parsing shellbag",
                        Detail = ex.Message,
                        MsgType = ErrorEventArgs.MsgTypeEnum.Error,
                        BagPath = bagPath,
                        GUID = "",
                        RawBytes = v.ValueDataRaw,
                        Slot = intVal,
                        Exception = ex
                    };
                    OnError(ea);
                }
            }
        }

        /// <summary>
        /// Returns the value count of the first subkey under Bags\{NodeSlot}\Shell. Returns 0 when
        /// that key is missing or has no subkeys.
        /// </summary>
        private int GetBagsCount(RegistryHive registry, int shellBagNodeSlot)
        {
            //NodeSlot tells us which Shell key holds our MRUListEx and other stuff
            var r =
                $@"Local Settings\Software\Microsoft\Windows\Shell\Bags\{shellBagNodeSlot}\Shell";

            var key = registry.GetKey(r);

            if (key == null)
            {
                return 0;
            }

            if (key.SubKeys.Count == 0)
            {
                return 0;
            }

            return key.SubKeys.First().Values.Count;
        }

        public event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// Raises Error with this instance as sender. Nothing happens when no handler is attached.
        /// </summary>
        public void OnError(ErrorEventArgs e)
        {
            Error?.Invoke(this, e);
        }

        public event EventHandler<ErrorEventArgs> Info;

        public void OnInfo(ErrorEventArgs e)
        {
            Info?.Invoke(this, e);
        }

        /// <summary>
        /// Walks depth-first, adding each level's count to this instance's TotalBagsProcessed. Run
        /// it once on the root instance after loading, because first-visit times are only filled in
        /// during loading.
        /// </summary>
        public void BuildAbsolutePaths(List<IShellBag> bags, string absolutePath)
        {
            TotalBagsProcessed += bags.Count;

            foreach (var bag in bags)
            {
                bag.AbsolutePath = $"{absolutePath}\\{bag.Value}";
                // Any run of three backslashes left by the join is collapsed to one.
                bag.AbsolutePath = bag.AbsolutePath.Replace(@"\\\", @"\");

                string key = $"{bag.BagPath}\\{bag.Slot}";

                // The lookup key is BagPath plus slot. It only hits when the item's own subkey had
                // an empty MRUListEx.
                if (FirstVisitTimestamps.TryGetValue(key, out DateTimeOffset? visitime))
                {
                    bag.FirstInteracted = visitime;
                }

                BuildAbsolutePaths(bag.ChildShellBags, bag.AbsolutePath);
            }
        }

        /// <summary>
        /// Static, and shared with every instance. ShellBags.Initialize resets it before each run.
        /// </summary>
        public static int TotalBagsFound { get; set; }

        public int TotalBagsProcessed { get; set; }

        /// <summary>
        /// Maps slot number to MRU position, with 0 the most recent. Empty until
        /// LoadRawRegistryData runs.
        /// </summary>
        public Dictionary<int, int> MRUListEx { get; private set; }

        public int NodeSlot { get; private set; }

        public DateTimeOffset? BagMRULastWriteDatetime { get; private set; }

        public List<IShellBag> ChildShellBags { get; private set; }

        public List<IShellBag> ShellBags { get; private set; }

        public string BagPath { get; private set; }

        public string RegistryPath { get; set; }

        public Dictionary<int, byte[]> RawBagMRUs { get; private set; }

        /// <summary>
        /// Matches a hex byte followed by 00-EF-BE in BitConverter's dashed format. Lowercase hex
        /// also matches because of IgnoreCase.
        /// </summary>
        private static readonly Regex BeefSignature = new Regex(@"([0-9A-F]{2})-00-EF-BE", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Static and shared across instances, keyed by paths starting at "BagMRU".
        /// ShellBags.Initialize clears it.
        /// </summary>
        public static Dictionary<string, DateTimeOffset?> FirstVisitTimestamps = new Dictionary<string, DateTimeOffset?>();

        internal IShellBag ProcessRawShellBag(int mru, int slot, byte[] rawBytes, string bagPath)
        {
            // Keeps the path from "BagMRU" on. For example,
            // "Software\Microsoft\Windows\Shell\BagMRU\0" becomes "BagMRU\0". Without "\BagMRU",
            // IndexOf returns -1, so the whole path is kept.
            var trimBag = bagPath.Substring(bagPath.IndexOf(@"\BagMRU", StringComparison.Ordinal) + 1);

            return ShellItemFactory.Create(rawBytes, slot, mru, trimBag);
        }
    }
}
