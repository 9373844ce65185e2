/*
 * Stand-in for the shell item library: the shell item types held in BagMRU values, and the
 * factory that picks one by the type byte at offset 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ExtensionBlocks
{
    public interface IShellBag
    {
        string BagPath { get; }

        int Slot { get; }

        int MruPosition { get; }

        int NodeSlot { get; set; }

        string InternalId { get; }

        /// <summary>
        /// What kind of item this is.
        /// </summary>
        string FriendlyName { get; }

        /// <summary>
        /// The item's name in paths.
        /// </summary>
        string Value { get; }

        byte[] HexValue { get; }

        List<IExtensionBlock> ExtensionBlocks { get; }

        List<IShellBag> ChildShellBags { get; set; }

        string AbsolutePath { get; set; }

        bool IsDeleted { get; set; }

        bool HasExplored { get; set; }

        DateTimeOffset? LastWriteTime { get; set; }

        DateTimeOffset? FirstInteracted { get; set; }
    }

    public static class ShellItemFactory
    {
        /// <summary>
        /// Throws when the bytes are too short for the size they give, or break the item's parser.
        /// </summary>
        public static IShellBag Create(byte[] rawBytes, int slot, int mruPosition, string bagPath)
        {
            if (rawBytes.Length < 3 || BitConverter.ToUInt16(rawBytes, 0) < 3 || BitConverter.ToUInt16(rawBytes, 0) > rawBytes.Length)
            {
                throw new ArgumentException($"A shell item of {rawBytes.Length} bytes does not hold the size it gives");
            }

            var type = rawBytes[2];
            if (type == 0x00)
            {
                return new ShellBag0X00(slot, mruPosition, rawBytes, bagPath);
            }

            if (type == 0x1F)
            {
                return new ShellBag0X1F(slot, mruPosition, rawBytes, bagPath);
            }

            switch (type & 0x70)
            {
                case 0x20:
                    return new ShellBag0X2F(slot, mruPosition, rawBytes, bagPath);
                case 0x30:
                    return new ShellBag0X31(slot, mruPosition, rawBytes, bagPath);
                default:
                    return new ShellBagUnknown(slot, mruPosition, rawBytes, bagPath);
            }
        }
    }

    public abstract class ShellBag : IShellBag
    {
        private static readonly Guid ItemNameFormat = new Guid("b725f130-47ef-101a-a5f1-02608c9eebac");

        private byte[] _item;

        protected ShellBag(int slot, int mruPosition, byte[] rawBytes, string bagPath)
        {
            Slot = slot;
            MruPosition = mruPosition;
            HexValue = rawBytes ?? new byte[0];
            BagPath = bagPath;
        }

        public string BagPath { get; }

        public int Slot { get; }

        public int MruPosition { get; }

        public int NodeSlot { get; set; }

        public string InternalId { get; } = Guid.NewGuid().ToString();

        public string FriendlyName { get; protected set; }

        public string Value { get; protected set; } = "";

        public byte[] HexValue { get; }

        public List<IExtensionBlock> ExtensionBlocks { get; private set; } = new List<IExtensionBlock>();

        public List<IShellBag> ChildShellBags { get; set; } = new List<IShellBag>();

        public string AbsolutePath { get; set; }

        public bool IsDeleted { get; set; }

        public bool HasExplored { get; set; }

        public DateTimeOffset? LastWriteTime { get; set; }

        public DateTimeOffset? FirstInteracted { get; set; }

        /// <summary>
        /// The item's own bytes, cut to the size at its start, so that a read past the item throws.
        /// </summary>
        protected byte[] Item => _item ??= HexValue.Take(BitConverter.ToUInt16(HexValue, 0)).ToArray();

        protected void ReadBlocks(int offset)
        {
            ExtensionBlocks = Utils.ReadBlocks(Item, offset, Slot, MruPosition, BagPath);
        }

        /// <summary>
        /// A property view: at 4 its data size, then signature, store size, identifier size,
        /// identifier and store; then two empty bytes and blocks. Sets Value and returns the store,
        /// or null when there is none.
        /// </summary>
        protected PropertyStore ReadPropertyView()
        {
            int storeSize = BitConverter.ToUInt16(Item, 10), idSize = BitConverter.ToUInt16(Item, 12);
            var store = storeSize == 0 ? null : new PropertyStore(Utils.Slice(Item, 14 + idSize, storeSize));
            var sheets = store?.Sheets ?? new List<PropertySheet>();

            string Property(Guid? format, string name) => sheets.Where(s => format == null || s.GUID == format)
                .Select(s => s.PropertyNames.TryGetValue(name, out var text) ? text : null).FirstOrDefault(t => t != null);

            Value = Property(ItemNameFormat, "10") ?? (idSize == 16 ? Utils.FolderName(Item, 14) : null) ??
                Property(null, "AutolistCacheKey") ?? FriendlyName;
            ReadBlocks(4 + BitConverter.ToUInt16(Item, 4) + 2);
            return store;
        }

        /// <summary>
        /// Lines that the item type adds to ToString.
        /// </summary>
        protected virtual string Details()
        {
            return "";
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Value: {Value}");
            sb.AppendLine($"Shell Type: {FriendlyName}");
            sb.AppendLine($"Bag Path: {BagPath}, Slot: {Slot}, MRU Position: {MruPosition}, Node Slot: {NodeSlot}");
            sb.AppendLine($"Absolute Path: {AbsolutePath}");
            sb.AppendLine($"Deleted: {IsDeleted}, Explored: {HasExplored}");
            sb.AppendLine($"Last Write Time: {Utils.Format(LastWriteTime)}");
            sb.AppendLine($"First Interacted: {Utils.Format(FirstInteracted)}");
            sb.AppendLine(Details());
            foreach (var block in ExtensionBlocks)
            {
                sb.AppendLine(block.ToString());
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Users property view.
    /// </summary>
    public class ShellBag0X00 : ShellBag
    {
        public ShellBag0X00(int slot, int mruPosition, byte[] rawBytes, string bagPath) : base(slot, mruPosition, rawBytes, bagPath)
        {
            FriendlyName = "Users property view";
            var store = ReadPropertyView();
            PropertyStores = store == null ? new List<PropertyStore>() : new List<PropertyStore> { store };
        }

        public List<PropertyStore> PropertyStores { get; }

        protected override string Details()
        {
            return string.Join("\r\n", PropertyStores);
        }
    }

    /// <summary>
    /// Root folder, named by its GUID, or a property view when the bytes at 6 say so.
    /// </summary>
    public class ShellBag0X1F : ShellBag
    {
        private static readonly uint[] PropertyViewSignatures = { 0x23A3DFD5, 0x23FEBBEE, 0x3B93AFBB, 0x10141981, 0xBEEBEE00 };

        public ShellBag0X1F(int slot, int mruPosition, byte[] rawBytes, string bagPath) : base(slot, mruPosition, rawBytes, bagPath)
        {
            if (Item.Length >= 10 && PropertyViewSignatures.Contains(BitConverter.ToUInt32(Item, 6)))
            {
                FriendlyName = "Users property view";
                PropertyStore = ReadPropertyView() ?? new PropertyStore();
                return;
            }

            FriendlyName = "Root folder: GUID";
            SortIndex = Item[3];
            Value = Utils.FolderName(Item, 4);
            PropertyStore = new PropertyStore();
            ReadBlocks(20);
        }

        public int SortIndex { get; }

        public PropertyStore PropertyStore { get; }

        protected override string Details()
        {
            return $"Sort index: {SortIndex}\r\n{PropertyStore}";
        }
    }

    /// <summary>
    /// Volume: a drive name when flag 0x01 is set, else a GUID.
    /// </summary>
    public class ShellBag0X2F : ShellBag
    {
        public ShellBag0X2F(int slot, int mruPosition, byte[] rawBytes, string bagPath) : base(slot, mruPosition, rawBytes, bagPath)
        {
            FriendlyName = "Volume";
            if ((Item[2] & 0x01) != 0)
            {
                Value = Encoding.ASCII.GetString(Item, 3, Math.Min(20, Item.Length - 3)).Split('\0')[0].TrimEnd('\\');
                return;
            }

            Value = Utils.FolderName(Item, 4);
            ReadBlocks(20);
        }
    }

    /// <summary>
    /// File entry: a directory (flag 0x01) or file, named by its Beef0004 long name or its short name.
    /// </summary>
    public class ShellBag0X31 : ShellBag
    {
        public ShellBag0X31(int slot, int mruPosition, byte[] rawBytes, string bagPath) : base(slot, mruPosition, rawBytes, bagPath)
        {
            FriendlyName = (Item[2] & 0x01) != 0 ? "Directory" : "File";
            FileSize = BitConverter.ToUInt32(Item, 4);
            LastModificationTime = Utils.FatTime(Item, 8);
            FileAttributes = BitConverter.ToUInt16(Item, 12);

            var index = 14;
            ShortName = Utils.ReadString(Item, ref index, (Item[2] & 0x04) != 0);
            ReadBlocks(index + index % 2);

            var longName = ExtensionBlocks.OfType<Beef0004>().FirstOrDefault()?.LongName;
            Value = string.IsNullOrEmpty(longName) ? ShortName : longName;
        }

        public uint FileSize { get; }

        public DateTimeOffset? LastModificationTime { get; }

        public int FileAttributes { get; }

        public string ShortName { get; }

        protected override string Details()
        {
            return $"Short name: {ShortName}\r\nModified: {Utils.Format(LastModificationTime)}\r\n" +
                   $"File size: {FileSize}, attributes: 0x{FileAttributes:X}";
        }
    }

    public class ShellBagUnknown : ShellBag
    {
        public ShellBagUnknown(int slot, int mruPosition, byte[] rawBytes, string bagPath) : base(slot, mruPosition, rawBytes, bagPath)
        {
            FriendlyName = "Unknown";
            Value = $"Unknown type 0x{HexValue[2]:X2}";
        }
    }

    /// <summary>
    /// Stands for an item whose bytes could not be parsed; keeps them as they are.
    /// </summary>
    public class ShellBagParseError : ShellBag
    {
        public ShellBagParseError(int slot, int mruPosition, byte[] rawBytes, string bagPath) : base(slot, mruPosition, rawBytes, bagPath)
        {
            FriendlyName = "Parse error";
            Value = "Parse error";
        }
    }
}
