using System;
using System.Collections.Generic;
using System.Text;

namespace ObdeDor
{
    /// <summary>
    /// The configuration messages that the log server and other programs send, each in the frame
    /// of DockWorksLogEntry.ToPacket: a type byte, the payload length (two bytes, high first), the
    /// low byte of the payload's byte sum and its complement, then the UTF-8 payload.
    /// </summary>
    internal static class RemoteMessage
    {
        private const int HEADER_LENGTH = 5;

        public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);

        public class MessageReceivedEventArgs : EventArgs
        {
            public MessageReceivedEventArgs(string[] messages)
            {
                Messages = messages;
            }

            public string[] Messages { get; private set; }
        }

        public struct ParseResult
        {
            public int BytesProcessed;
            public int BytesRemain;
            public string[] Messages;
        }

        /// <summary>
        /// Takes the payload of each whole frame in the first available bytes of the buffer. An
        /// unfinished frame at the end is left for the next read; a frame whose check bytes don't
        /// fit its payload is dropped.
        /// </summary>
        public static void Parse(byte[] buffer, int available, out ParseResult result)
        {
            var messages = new List<string>();
            int offset = 0;

            while (available - offset >= HEADER_LENGTH)
            {
                int length = (buffer[offset + 1] << 8) | buffer[offset + 2];
                if (available - offset < HEADER_LENGTH + length)
                {
                    break;
                }

                int sum = 0;
                for (int i = 0; i < length; i++)
                {
                    sum += buffer[offset + HEADER_LENGTH + i];
                }

                if (buffer[offset + 3] == (byte)(sum & 0xFF) && buffer[offset + 4] == (byte)(~sum & 0xFF))
                {
                    messages.Add(Encoding.UTF8.GetString(buffer, offset + HEADER_LENGTH, length));
                }
                else
                {
                    Debug.w("drop a remote message whose check bytes don't fit");
                }

                offset += HEADER_LENGTH + length;
            }

            result.BytesProcessed = offset;
            result.BytesRemain = available - offset;
            result.Messages = messages.ToArray();
        }
    }
}
