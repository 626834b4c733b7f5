using System;

namespace ComDLL.Protocols.Uss
{
    /// <summary>
    /// One USS telegram. On the wire: STX 0x02, LGE (the count of bytes after LGE), ADR (address
    /// 0 to 31 ORed with the UssAddressFlags), the net data and BCC (XOR of every byte before
    /// it).
    /// </summary>
    public class UssTelegram
    {
        public const byte STX = 0x02;
        public const byte ADDRESS_MASK = 0x1F;

        /// <summary>
        /// STX, LGE, ADR and BCC around the net data.
        /// </summary>
        public const int FRAME_LENGTH = 4;

        public UssTelegram(byte address, byte[] netData)
        {
            Address = (byte)(address & ADDRESS_MASK);
            NetDataBytes = netData;
        }

        /// <summary>
        /// Slave address without the flag bits
        /// </summary>
        public byte Address { get; private set; }

        /// <summary>
        /// Flags ORed into the address byte; Special marks a telegram that tunnels RTP.
        /// </summary>
        public UssAddressFlags SpecialFlags { get; set; }

        public bool IsSpecialTelegram
        {
            get { return (SpecialFlags & UssAddressFlags.Special) == UssAddressFlags.Special; }
        }

        public byte[] NetDataBytes { get; private set; }

        /// <summary>
        /// PKW and PZD of a normal telegram (8 bytes PKW + 12 bytes PZD).
        /// </summary>
        public UssNetDataBlock NetDataBlock
        {
            get { return new UssNetDataBlock(NetDataBytes, true); }
        }

        /// <summary>
        /// The telegram as sent on the wire.
        /// </summary>
        public byte[] GetBytes()
        {
            byte[] bytes = new byte[NetDataBytes.Length + FRAME_LENGTH];
            bytes[0] = STX;
            bytes[1] = (byte)(NetDataBytes.Length + 2);
            bytes[2] = (byte)(Address | (byte)SpecialFlags);
            NetDataBytes.CopyTo(bytes, 3);
            bytes[bytes.Length - 1] = Bcc(bytes, bytes.Length - 1);
            return bytes;
        }

        /// <summary>
        /// The telegram held by the first count bytes, or null when they are not exactly one
        /// telegram with a correct BCC.
        /// </summary>
        public static UssTelegram FromBytes(byte[] bytes, int count)
        {
            if (count < FRAME_LENGTH || bytes[0] != STX || bytes[1] + 2 != count || Bcc(bytes, count - 1) != bytes[count - 1])
            {
                return null;
            }

            byte[] netData = new byte[count - FRAME_LENGTH];
            Array.Copy(bytes, 3, netData, 0, netData.Length);

            UssTelegram telegram = new UssTelegram(bytes[2], netData);
            telegram.SpecialFlags = (UssAddressFlags)(bytes[2] & ~ADDRESS_MASK);
            return telegram;
        }

        private static byte Bcc(byte[] bytes, int count)
        {
            byte bcc = 0;
            for (int i = 0; i < count; i++)
            {
                bcc ^= bytes[i];
            }
            return bcc;
        }
    }

    /// <summary>
    /// Carries a sent or received telegram to event listeners.
    /// </summary>
    public class UssTelegramArgs : EventArgs
    {
        public UssTelegram Telegram { get; private set; }

        public UssTelegramArgs(UssTelegram telegram)
        {
            Telegram = telegram;
        }
    }
}
