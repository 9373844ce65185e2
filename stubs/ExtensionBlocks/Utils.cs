/*
 * Stand-in for the shell item library: the date settings shared with its callers, the table of
 * folder GUIDs, and the readers that the item and block types share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ExtensionBlocks
{
    public static class Utils
    {
        private static readonly Dictionary<string, string> FolderNames = new Dictionary<string, string>
        {
            { "20d04fe0-3aea-1069-a2d8-08002b30309d", "My Computer" },
            { "208d2c60-3aea-1069-a2d7-08002b30309d", "My Network Places" },
            { "f02c1a0d-be21-4350-88b0-7367fc96ef3c", "Network" },
            { "645ff040-5081-101b-9f08-00aa002f954e", "Recycle Bin" },
            { "21ec2020-3aea-1069-a2dd-08002b30309d", "Control Panel" },
            { "26ee0668-a00a-44d7-9371-beb064c98683", "Control Panel" },
            { "59031a47-3f72-44a7-89c5-5595fe6b30ee", "Users" },
            { "031e4825-7b94-4dc3-b131-e946b44c8dd5", "Libraries" },
            { "679f85cb-0220-4080-b29b-5540cc05aab6", "Quick access" },
            { "018d5c66-4533-4307-9b53-224de2ed1fe6", "OneDrive" },
            { "450d8fba-ad25-11d0-98a8-0800361b1103", "My Documents" },
            { "b4bfcc3a-db2c-424c-b029-7fe99a87c641", "Desktop" },
            { "d3162b92-9365-467a-956b-92703aca08af", "Documents" },
            { "fdd39ad0-238f-46af-adb4-6c85480369c7", "Documents" },
            { "088e3905-0323-4b02-9826-5d99428e115f", "Downloads" },
            { "374de290-123f-4565-9164-39c4925e467b", "Downloads" },
            { "3dfdf296-dbec-4fb4-81d1-6a3438bcf4de", "Music" },
            { "24ad3ad4-a569-4530-98e1-ab02f9417aa8", "Pictures" },
            { "f86fa3ab-70d2-4fc7-9c99-fcbf05467f3a", "Videos" }
        };

        /// <summary>
        /// Has no default here: the caller sets it.
        /// </summary>
        public static string DateTimeFormat { get; set; }

        /// <summary>
        /// Times read from items are converted to this zone.
        /// </summary>
        public static TimeZoneInfo TimeZone { get; set; } = TimeZoneInfo.Utc;

        internal static string FolderName(byte[] bytes, int offset)
        {
            var guid = new Guid(Slice(bytes, offset, 16));
            return FolderNames.TryGetValue(guid.ToString(), out var name) ? name : $"Unmapped GUID: {guid}";
        }

        internal static string Format(DateTimeOffset? time)
        {
            return time?.ToString(DateTimeFormat, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// A FAT date and time, date word first; a date of 0 means none.
        /// </summary>
        internal static DateTimeOffset? FatTime(byte[] bytes, int offset)
        {
            int date = BitConverter.ToUInt16(bytes, offset), time = BitConverter.ToUInt16(bytes, offset + 2);
            if (date == 0)
            {
                return null;
            }

            return TimeZoneInfo.ConvertTime(new DateTimeOffset(1980 + (date >> 9), (date >> 5) & 15, date & 31,
                time >> 11, (time >> 5) & 63, (time & 31) * 2, TimeSpan.Zero), TimeZone);
        }

        internal static DateTimeOffset? FileTime(long fileTime)
        {
            return fileTime == 0 ? (DateTimeOffset?)null : TimeZoneInfo.ConvertTime(DateTimeOffset.FromFileTime(fileTime), TimeZone);
        }

        /// <summary>
        /// A NUL-terminated string; index moves past its terminator.
        /// </summary>
        internal static string ReadString(byte[] bytes, ref int index, bool unicode)
        {
            var step = unicode ? 2 : 1;
            var end = index;
            while (end + step <= bytes.Length && (bytes[end] != 0 || (unicode && bytes[end + 1] != 0)))
            {
                end += step;
            }

            var text = (unicode ? Encoding.Unicode : Encoding.ASCII).GetString(bytes, index, end - index);
            index = end + step;
            return text;
        }

        internal static byte[] Slice(byte[] bytes, int offset, int count)
        {
            var slice = new byte[count];
            Buffer.BlockCopy(bytes, offset, slice, 0, count);
            return slice;
        }

        /// <summary>
        /// Extension blocks one after another from offset, up to a size below 8, one that runs past
        /// the bytes, or a signature that is not 0xBEEF....
        /// </summary>
        internal static List<IExtensionBlock> ReadBlocks(byte[] bytes, int offset, int slot, int mruPosition, string bagPath)
        {
            var blocks = new List<IExtensionBlock>();
            while (offset + 8 <= bytes.Length)
            {
                int size = BitConverter.ToUInt16(bytes, offset);
                var signature = BitConverter.ToUInt32(bytes, offset + 4);
                if (size < 8 || offset + size > bytes.Length || signature >> 16 != 0xBEEF)
                {
                    break;
                }

                var block = Slice(bytes, offset, size);
                blocks.Add(signature == 0xBEEF0004 ? new Beef0004(block)
                    : signature == 0xBEEF000E ? new Beef000e(block, slot, mruPosition, bagPath)
                    : (IExtensionBlock)new BeefUnknown(block));
                offset += size;
            }

            return blocks;
        }
    }
}
