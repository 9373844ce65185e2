/*
 * Stand-in for the hive-reading library: a key and a value as RegistryHive reads them.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Registry.Abstractions
{
    public class RegistryKey
    {
        [Flags]
        public enum KeyFlagsEnum
        {
            None = 0,
            Deleted = 1
        }

        internal RegistryKey(string keyName, string keyPath, DateTimeOffset? lastWriteTime, KeyFlagsEnum keyFlags)
        {
            KeyName = keyName;
            KeyPath = keyPath;
            LastWriteTime = lastWriteTime;
            KeyFlags = keyFlags;
        }

        public string KeyName { get; }

        /// <summary>
        /// The names below the root, joined by backslashes, as GetKey takes them.
        /// </summary>
        public string KeyPath { get; }

        public DateTimeOffset? LastWriteTime { get; }

        public KeyFlagsEnum KeyFlags { get; }

        public List<RegistryKey> SubKeys { get; } = new List<RegistryKey>();

        public List<KeyValue> Values { get; } = new List<KeyValue>();
    }

    public class KeyValue
    {
        private readonly int _valueType;

        internal KeyValue(string valueName, int valueType, byte[] valueDataRaw)
        {
            ValueName = valueName;
            _valueType = valueType;
            ValueDataRaw = valueDataRaw;
        }

        public string ValueName { get; }

        public byte[] ValueDataRaw { get; }

        public string ValueData
        {
            get
            {
                switch (_valueType)
                {
                    case 1:
                    case 2:
                        return Encoding.Unicode.GetString(ValueDataRaw).Split('\0')[0];
                    case 4 when ValueDataRaw.Length >= 4:
                        return BitConverter.ToUInt32(ValueDataRaw, 0).ToString();
                    case 11 when ValueDataRaw.Length >= 8:
                        return BitConverter.ToUInt64(ValueDataRaw, 0).ToString();
                    case 7:
                        return string.Join(" ", Encoding.Unicode.GetString(ValueDataRaw).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries));
                    default:
                        return BitConverter.ToString(ValueDataRaw);
                }
            }
        }
    }
}
