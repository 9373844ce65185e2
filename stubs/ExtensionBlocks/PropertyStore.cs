/*
 * Stand-in for the shell item library: a serialized property store, one sheet per storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ExtensionBlocks
{
    public class PropertyStore
    {
        private static readonly Guid NamedFormat = new Guid("d5cdd505-2e9c-101b-9397-08002b2cf9ae");

        public PropertyStore()
        {
        }

        /// <summary>
        /// Storages until a size of 0: size, "1SPS", format GUID, then values until a size of 0.
        /// </summary>
        public PropertyStore(byte[] rawBytes)
        {
            for (int index = 0, size; (size = BitConverter.ToInt32(rawBytes, index)) != 0; index += size)
            {
                if (Encoding.ASCII.GetString(rawBytes, index + 4, 4) != "1SPS")
                {
                    throw new ArgumentException($"No property storage signature at offset {index}");
                }

                var sheet = new PropertySheet(new Guid(Utils.Slice(rawBytes, index + 8, 16)));
                for (int value = index + 24, valueSize; (valueSize = BitConverter.ToInt32(rawBytes, value)) != 0; value += valueSize)
                {
                    if (sheet.GUID == NamedFormat)
                    {
                        var nameSize = BitConverter.ToInt32(rawBytes, value + 4);
                        sheet.PropertyNames[Encoding.Unicode.GetString(rawBytes, value + 9, nameSize).TrimEnd('\0')] =
                            TypedValue(rawBytes, value + 9 + nameSize);
                    }
                    else
                    {
                        sheet.PropertyNames[BitConverter.ToUInt32(rawBytes, value + 4).ToString()] = TypedValue(rawBytes, value + 9);
                    }
                }

                Sheets.Add(sheet);
            }
        }

        public List<PropertySheet> Sheets { get; } = new List<PropertySheet>();

        /// <summary>
        /// The value's text, or for types not decoded here the type's name, such as VT_BLOB.
        /// </summary>
        private static string TypedValue(byte[] rawBytes, int index)
        {
            var type = BitConverter.ToUInt16(rawBytes, index);
            var data = index + 4;
            switch (type)
            {
                case 0x1F:
                    return Encoding.Unicode.GetString(rawBytes, data + 4, BitConverter.ToInt32(rawBytes, data) * 2).TrimEnd('\0');
                case 0x03:
                    return BitConverter.ToInt32(rawBytes, data).ToString();
                case 0x13:
                    return BitConverter.ToUInt32(rawBytes, data).ToString();
                case 0x14:
                    return BitConverter.ToInt64(rawBytes, data).ToString();
                case 0x15:
                    return BitConverter.ToUInt64(rawBytes, data).ToString();
                case 0x0B:
                    return (BitConverter.ToInt16(rawBytes, data) != 0).ToString();
                case 0x40:
                    return Utils.Format(Utils.FileTime(BitConverter.ToInt64(rawBytes, data)));
                case 0x48:
                    return new Guid(Utils.Slice(rawBytes, data, 16)).ToString();
                default:
                    return (type & 0x1000) != 0 ? $"VT_VECTOR|{(VarEnum)(type & 0xFFF)}" : ((VarEnum)type).ToString();
            }
        }

        public override string ToString()
        {
            return string.Join("\r\n", Sheets.SelectMany(s => s.PropertyNames.Select(p => $"{s.GUID} {p.Key}: {p.Value}")));
        }
    }

    public class PropertySheet
    {
        public PropertySheet(Guid guid)
        {
            GUID = guid;
        }

        public Guid GUID { get; }

        /// <summary>
        /// Property name (or id) to its text.
        /// </summary>
        public Dictionary<string, string> PropertyNames { get; } = new Dictionary<string, string>();
    }
}
