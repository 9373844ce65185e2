/*
 * Carries one error or warning message raised while parsing, with the bag path, item GUID, slot,
 * raw bytes and exception. GUID is empty when no item exists yet.
 */
using System;

namespace ShellBagsExplorer
{
    public class ErrorEventArgs : EventArgs
    {
        public enum MsgTypeEnum
        {
            Info,
            Warning,
            Error
        }

        public string Message { get; set; }

        public string Detail { get; set; }

        public MsgTypeEnum MsgType { get; set; }

        public string BagPath { get; set; }

        public string GUID { get; set; }

        public int Slot { get; set; }

        public byte[] RawBytes { get; set; }

        public Exception Exception { get; set; }
    }
}
