/*
 * Stand-in for the shell item library: the extension blocks that follow a shell item's own data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExtensionBlocks
{
    public interface IExtensionBlock
    {
        uint Signature { get; }
    }

    /// <summary>
    /// File entry extension: times, MFT reference and the long (and localised) name.
    /// </summary>
    public class Beef0004 : IExtensionBlock
    {
        public Beef0004(byte[] rawBytes)
        {
            Version = BitConverter.ToUInt16(rawBytes, 2);
            Signature = BitConverter.ToUInt32(rawBytes, 4);
            CreatedOnTime = Utils.FatTime(rawBytes, 8);
            LastAccessTime = Utils.FatTime(rawBytes, 12);

            var index = 18;
            if (Version >= 7)
            {
                MftEntryNumber = BitConverter.ToUInt64(rawBytes, index + 2) & 0xFFFFFFFFFFFF;
                MftSequenceNumber = BitConverter.ToUInt16(rawBytes, index + 8);
                index += 18;
            }

            if (Version < 3)
            {
                return;
            }

            int longStringSize = BitConverter.ToUInt16(rawBytes, index);
            index += 2 + (Version >= 9 ? 4 : 0) + (Version >= 8 ? 4 : 0);
            LongName = Utils.ReadString(rawBytes, ref index, true);
            if (longStringSize != 0)
            {
                LocalisedName = Utils.ReadString(rawBytes, ref index, Version >= 7);
            }
        }

        public uint Signature { get; }

        public int Version { get; }

        public DateTimeOffset? CreatedOnTime { get; }

        public DateTimeOffset? LastAccessTime { get; }

        public ulong? MftEntryNumber { get; }

        public int? MftSequenceNumber { get; }

        public string LongName { get; }

        public string LocalisedName { get; }

        public override string ToString()
        {
            return $"Beef0004 (version {Version})\r\nLong name: {LongName}\r\nLocalised name: {LocalisedName}\r\n" +
                   $"Created: {Utils.Format(CreatedOnTime)}\r\nLast access: {Utils.Format(LastAccessTime)}\r\n" +
                   $"MFT entry: {MftEntryNumber}, sequence: {MftSequenceNumber}";
        }
    }

    /// <summary>
    /// Carries a list of shell items, and blocks after the list.
    /// </summary>
    public class Beef000e : IExtensionBlock
    {
        public Beef000e(byte[] rawBytes, int slot, int mruPosition, string bagPath)
        {
            Signature = BitConverter.ToUInt32(rawBytes, 4);
            Bags = new List<IShellBag>();

            var index = 10;
            for (int size; (size = BitConverter.ToUInt16(rawBytes, index)) != 0; index += size)
            {
                Bags.Add(ShellItemFactory.Create(Utils.Slice(rawBytes, index, size), slot, mruPosition, bagPath));
            }

            ExtensionBlocks = Utils.ReadBlocks(rawBytes, index + 2, slot, mruPosition, bagPath);
        }

        public uint Signature { get; }

        public List<IShellBag> Bags { get; }

        public List<IExtensionBlock> ExtensionBlocks { get; }

        public override string ToString()
        {
            return $"Beef000e\r\nShell items: {string.Join(", ", Bags.Select(b => b.Value))}\r\n" +
                   string.Join("\r\n", ExtensionBlocks);
        }
    }

    /// <summary>
    /// Any block whose signature is not parsed.
    /// </summary>
    public class BeefUnknown : IExtensionBlock
    {
        public BeefUnknown(byte[] rawBytes)
        {
            Signature = BitConverter.ToUInt32(rawBytes, 4);
            RawBytes = rawBytes;
        }

        public uint Signature { get; }

        public byte[] RawBytes { get; }

        public override string ToString()
        {
            return $"Unknown block 0x{Signature:X8}: {BitConverter.ToString(RawBytes)}";
        }
    }
}
