/*
 * Stand-in for the hive-reading library. Reads a regf hive from its bytes: the header, the key
 * tree with its values, and keys left in free cells (recovered as deleted). Transaction logs of
 * both formats are replayed into the hive in memory before the tree is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Registry.Abstractions;

namespace Registry
{
    public class RegistryHive
    {
        // Cell offsets count from the first hive bin, which follows the 4096-byte base block.
        private const int BinsStart = 4096;

        private byte[] _bytes;
        private RegistryKey _root;
        private readonly Dictionary<int, RegistryKey> _keysByCell = new Dictionary<int, RegistryKey>();

        public RegistryHive(string path) : this(File.ReadAllBytes(path), path)
        {
        }

        /// <summary>
        /// This stub takes the bytes without checking for the regf signature, unlike the library's
        /// hive class, which throws on bytes that lack it.
        /// </summary>
        public RegistryHive(byte[] bytes, string path)
        {
            _bytes = bytes;
            Header = new RegistryHeader(bytes);
        }

        public RegistryHeader Header { get; private set; }

        /// <summary>
        /// Keys found in free cells are read by ParseHive either way; GetKey and FindInKeyName
        /// return them only while this is true.
        /// </summary>
        public bool RecoverDeleted { get; set; }

        public bool ProcessTransactionLogs(List<string> logFiles, bool updateExistingHive = false)
        {
            return ProcessTransactionLogs(logFiles.Select(f => new TransactionLogFileInfo(f, File.ReadAllBytes(f))).ToList(), updateExistingHive);
        }

        /// <summary>
        /// Replays the logs, oldest first, into the hive in memory; nothing is written to disk
        /// whatever updateExistingHive says. Returns false when no log applies.
        /// </summary>
        public bool ProcessTransactionLogs(List<TransactionLogFileInfo> logFiles, bool updateExistingHive = false)
        {
            uint? last = null;
            foreach (var log in logFiles.Where(l => l.FileBytes.Length >= 1024 && Ascii(l.FileBytes, 0, 4) == "regf")
                         .OrderBy(l => BitConverter.ToUInt32(l.FileBytes, 4)))
            {
                var b = log.FileBytes;
                var logSequence = BitConverter.ToUInt32(b, 4);

                if (BitConverter.ToUInt32(b, 0x1C) == 1)
                {
                    // Old format: a DIRT bitmap with a bit per 512-byte page, then the dirty pages.
                    if (logSequence != BitConverter.ToUInt32(b, 8) || logSequence < Header.SecondarySequenceNumber ||
                        Ascii(b, 512, 4) != "DIRT")
                    {
                        continue;
                    }

                    var binsSize = BitConverter.ToInt32(b, 0x28);
                    Grow(binsSize);
                    var page = (516 + binsSize / 4096 + 511) / 512 * 512;
                    for (var i = 0; i < binsSize / 512; i++)
                    {
                        if ((b[516 + i / 8] & (1 << (i % 8))) != 0)
                        {
                            Buffer.BlockCopy(b, page, _bytes, BinsStart + 512 * i, 512);
                            page += 512;
                        }
                    }

                    last = logSequence;
                    continue;
                }

                // New format: HvLE entries, each a run of dirty pages with their offsets.
                for (var entry = 512; entry + 40 <= b.Length && Ascii(b, entry, 4) == "HvLE";)
                {
                    var size = BitConverter.ToInt32(b, entry + 4);
                    var sequence = BitConverter.ToUInt32(b, entry + 0x0C);
                    if (size < 40 || entry + size > b.Length || (last == null
                            ? sequence != logSequence || sequence < Header.SecondarySequenceNumber
                            : sequence != last + 1))
                    {
                        break;
                    }

                    Grow(BitConverter.ToInt32(b, entry + 0x10));
                    var count = BitConverter.ToInt32(b, entry + 0x14);
                    var page = entry + 40 + 8 * count;
                    for (var i = 0; i < count; i++)
                    {
                        var pageSize = BitConverter.ToInt32(b, entry + 44 + 8 * i);
                        Buffer.BlockCopy(b, page, _bytes, BinsStart + BitConverter.ToInt32(b, entry + 40 + 8 * i), pageSize);
                        page += pageSize;
                    }

                    last = sequence;
                    entry += size;
                }
            }

            if (last == null)
            {
                return false;
            }

            BitConverter.GetBytes(last.Value).CopyTo(_bytes, 4);
            BitConverter.GetBytes(last.Value).CopyTo(_bytes, 8);
            Header = new RegistryHeader(_bytes);
            return true;
        }

        public bool ParseHive()
        {
            _keysByCell.Clear();
            // Free cells below are searched and attached on every call, whereas the library only
            // recovers deleted keys when RecoverDeleted is set before ParseHive.
            _root = ReadKey(BitConverter.ToInt32(_bytes, 0x24), null, false);

            // A free cell holding a key whose parent has been read (live or recovered) becomes a
            // deleted subkey of that parent; repeat until no more attach.
            var freeKeys = FreeKeyCells().ToList();
            var attached = true;
            while (attached)
            {
                attached = false;
                foreach (var cell in freeKeys.ToList())
                {
                    if (!_keysByCell.TryGetValue(BitConverter.ToInt32(_bytes, Data(cell) + 0x10), out var parent))
                    {
                        continue;
                    }

                    freeKeys.Remove(cell);
                    attached = true;
                    try
                    {
                        parent.SubKeys.Add(ReadKey(cell, parent, true));
                    }
                    catch (Exception)
                    {
                        // A record that does not read cleanly is skipped.
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The path is below the root, case-insensitive. Returns null when absent. A live key comes
        /// before a recovered one of the same name.
        /// </summary>
        public RegistryKey GetKey(string path)
        {
            var key = _root;
            foreach (var name in path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                key = Visible(key?.SubKeys).FirstOrDefault(k => string.Equals(k.KeyName, name, StringComparison.OrdinalIgnoreCase));
            }

            return key;
        }

        /// <summary>
        /// Every key whose name holds the term (case-insensitive), depth first from the root.
        /// </summary>
        public IEnumerable<SearchHit> FindInKeyName(string searchTerm, bool useRegEx)
        {
            IEnumerable<RegistryKey> Walk(RegistryKey k) => new[] { k }.Concat(Visible(k.SubKeys).SelectMany(Walk));

            return Walk(_root)
                .Where(k => useRegEx
                    ? Regex.IsMatch(k.KeyName, searchTerm, RegexOptions.IgnoreCase)
                    : k.KeyName.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(k => new SearchHit(k));
        }

        private IEnumerable<RegistryKey> Visible(IEnumerable<RegistryKey> keys)
        {
            return (keys ?? Enumerable.Empty<RegistryKey>())
                .Where(k => RecoverDeleted || !k.KeyFlags.HasFlag(RegistryKey.KeyFlagsEnum.Deleted));
        }

        private RegistryKey ReadKey(int cell, RegistryKey parent, bool deleted)
        {
            var nk = Data(cell);
            if (Ascii(_bytes, nk, 2) != "nk")
            {
                throw new InvalidDataException($"No key record at cell 0x{cell:X}");
            }

            var name = Name(nk + 0x4C, BitConverter.ToUInt16(_bytes, nk + 0x48), (_bytes[nk + 2] & 0x20) != 0);
            var key = new RegistryKey(name, parent == null ? "" : parent.KeyPath.Length == 0 ? name : $"{parent.KeyPath}\\{name}",
                DateTimeOffset.FromFileTime(BitConverter.ToInt64(_bytes, nk + 4)).ToUniversalTime(),
                deleted ? RegistryKey.KeyFlagsEnum.Deleted : RegistryKey.KeyFlagsEnum.None);

            var valueList = Data(BitConverter.ToInt32(_bytes, nk + 0x28));
            for (var i = 0; i < BitConverter.ToInt32(_bytes, nk + 0x24); i++)
            {
                key.Values.Add(ReadValue(BitConverter.ToInt32(_bytes, valueList + 4 * i)));
            }

            // A deleted key's subkeys are recovered from their own free cells.
            if (!deleted && BitConverter.ToInt32(_bytes, nk + 0x14) > 0)
            {
                foreach (var subKey in SubKeyCells(BitConverter.ToInt32(_bytes, nk + 0x1C)))
                {
                    key.SubKeys.Add(ReadKey(subKey, key, false));
                }
            }

            _keysByCell[cell] = key;
            return key;
        }

        private IEnumerable<int> SubKeyCells(int listCell)
        {
            var list = Data(listCell);
            var signature = Ascii(_bytes, list, 2);
            if (signature != "lf" && signature != "lh" && signature != "li" && signature != "ri")
            {
                throw new InvalidDataException($"Unknown subkey list '{signature}' at cell 0x{listCell:X}");
            }

            for (var i = 0; i < BitConverter.ToUInt16(_bytes, list + 2); i++)
            {
                if (signature == "ri")
                {
                    foreach (var cell in SubKeyCells(BitConverter.ToInt32(_bytes, list + 4 + 4 * i)))
                    {
                        yield return cell;
                    }
                }
                else
                {
                    yield return BitConverter.ToInt32(_bytes, list + 4 + (signature == "li" ? 4 : 8) * i);
                }
            }
        }

        private KeyValue ReadValue(int cell)
        {
            var vk = Data(cell);
            if (Ascii(_bytes, vk, 2) != "vk")
            {
                throw new InvalidDataException($"No value record at cell 0x{cell:X}");
            }

            var size = BitConverter.ToUInt32(_bytes, vk + 4);
            var dataCell = BitConverter.ToInt32(_bytes, vk + 8);
            byte[] data;
            if ((size & 0x80000000) != 0)
            {
                data = Slice(vk + 8, (int)Math.Min(size & 0x7FFFFFFF, 4));
            }
            else if (size > 16344 && BitConverter.ToUInt32(_bytes, 0x18) >= 4)
            {
                // A db record: a list of segments, joined and cut to the value's size.
                var db = Data(dataCell);
                var segments = Data(BitConverter.ToInt32(_bytes, db + 4));
                var joined = new MemoryStream();
                for (var i = 0; i < BitConverter.ToUInt16(_bytes, db + 2); i++)
                {
                    joined.Write(_bytes, Data(BitConverter.ToInt32(_bytes, segments + 4 * i)), (int)Math.Min(16344, size - joined.Length));
                }

                data = joined.ToArray();
            }
            else
            {
                data = Slice(Data(dataCell), (int)size);
            }

            return new KeyValue(Name(vk + 0x14, BitConverter.ToUInt16(_bytes, vk + 2), (_bytes[vk + 0x10] & 1) != 0),
                BitConverter.ToInt32(_bytes, vk + 0x0C), data);
        }

        /// <summary>
        /// Every free cell of the hive bins that starts with a key record.
        /// </summary>
        private IEnumerable<int> FreeKeyCells()
        {
            var end = Math.Min(_bytes.Length, BinsStart + BitConverter.ToInt32(_bytes, 0x28));
            for (var bin = BinsStart; bin + 32 <= end && Ascii(_bytes, bin, 4) == "hbin" && BitConverter.ToInt32(_bytes, bin + 8) > 0;
                 bin += BitConverter.ToInt32(_bytes, bin + 8))
            {
                var binEnd = Math.Min(end, bin + BitConverter.ToInt32(_bytes, bin + 8));
                for (var cell = bin + 32; cell + 6 <= binEnd;)
                {
                    var size = BitConverter.ToInt32(_bytes, cell);
                    if (size > 0 && Ascii(_bytes, cell + 4, 2) == "nk")
                    {
                        yield return cell - BinsStart;
                    }

                    if (size == 0 || size == int.MinValue)
                    {
                        break;
                    }

                    cell += Math.Abs(size);
                }
            }
        }

        private void Grow(int binsSize)
        {
            if (BinsStart + binsSize > _bytes.Length)
            {
                Array.Resize(ref _bytes, BinsStart + binsSize);
            }

            BitConverter.GetBytes(binsSize).CopyTo(_bytes, 0x28);
        }

        private static int Data(int cell) => BinsStart + cell + 4;

        private byte[] Slice(int offset, int count)
        {
            var slice = new byte[count];
            Buffer.BlockCopy(_bytes, offset, slice, 0, count);
            return slice;
        }

        private string Name(int offset, int length, bool ascii)
        {
            return (ascii ? Encoding.GetEncoding("ISO-8859-1") : Encoding.Unicode).GetString(_bytes, offset, length);
        }

        private static string Ascii(byte[] bytes, int offset, int count) => Encoding.ASCII.GetString(bytes, offset, count);
    }

    public class RegistryHeader
    {
        private readonly bool _checkSumValid;

        internal RegistryHeader(byte[] hive)
        {
            PrimarySequenceNumber = BitConverter.ToUInt32(hive, 0x04);
            SecondarySequenceNumber = BitConverter.ToUInt32(hive, 0x08);
            FileName = Encoding.Unicode.GetString(hive, 0x30, 64).Split('\0')[0];

            uint xor = 0;
            for (var i = 0; i < 0x1FC; i += 4)
            {
                xor ^= BitConverter.ToUInt32(hive, i);
            }

            _checkSumValid = (xor == 0 ? 1 : xor == 0xFFFFFFFF ? 0xFFFFFFFE : xor) == BitConverter.ToUInt32(hive, 0x1FC);
        }

        public string FileName { get; }

        public uint PrimarySequenceNumber { get; }

        public uint SecondarySequenceNumber { get; }

        public bool ValidateCheckSum(bool throwOnFailure = true)
        {
            if (!_checkSumValid && throwOnFailure)
            {
                throw new InvalidDataException("The hive's header checksum does not match");
            }

            return _checkSumValid;
        }
    }

    public class TransactionLogFileInfo
    {
        public TransactionLogFileInfo(string fileName, byte[] fileBytes)
        {
            FileName = fileName;
            FileBytes = fileBytes;
        }

        public string FileName { get; }

        public byte[] FileBytes { get; }
    }

    public class SearchHit
    {
        internal SearchHit(RegistryKey key)
        {
            Key = key;
        }

        public RegistryKey Key { get; }
    }
}
