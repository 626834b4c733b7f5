using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using log4net;
namespace ComDLL.Protocols.Uss
{
    /// <summary>
    /// One net-data block: an optional 8-byte PKW (parameter channel) followed by an optional PZD
    /// (process data). NetDataBytes lays them out in that order.
    /// </summary>
    public class UssNetDataBlock
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const int TYPE1_OR_TYPE4_DATABLOCK_LENGTH = 12;
        public const int TYPE_2_DATABLOCK_LENGTH = 20;
        public const int TYPE_3_DATABLOCK_LENGTH = 4;
        public const int TYPE_5_DATABLOCK_LENGTH = 8;

        public const int TYPE_1_PZD_LENGTH = 4;
        public const int TYPE_2_PZD_LENGTH = 12;
        public const int TYPE_3_PZD_LENGTH = 4;
        public const int TYPE_4_PZD_LENGTH = 12;
        public const int TYPE_5_PZD_LENGTH = 0;

        public const int PKW_LENGTH = 8;

        private byte[] pkw;
        private byte[] pzd;
        private bool hasPkw;
        private byte pzdSize;

        public static ushort MaxPnu
        {
            get
            {
                // Upper limit enforced by the PNU setter. The getter masks to 12 bits, so it can
                // return up to 4095 from received data.
                return 2047;
            }
        }

        public UssNetDataBlock(bool hasPkw, byte pzdSize)
        {
            this.hasPkw = hasPkw;
            this.pzdSize = pzdSize;
            if(hasPkw)
            {
                pkw = new byte[PKW_LENGTH];
            }
            if(pzdSize > 0)
            {
                pzd = new byte[pzdSize];
            }

            if (Log.IsDebugEnabled)
                Log.Debug("UssNetDataBlock created - pkw size: " + (pkw == null ? 0 : pkw.Length) + " - pzd size: " + (pzd == null ? 0 : pzd.Length));
        }   

        public UssNetDataBlock(byte[] pkw, byte[] pzd)
        {
            InitPkwAndPzd(pkw, pzd);
        }

        public UssNetDataBlock(byte[] netDataBytes, bool hasPkw)
        {
            // An unlisted length leaves both parts empty, not null, so hasPkw still becomes true
            // through InitPkwAndPzd only if the PKW is 8 bytes.
            byte[] blockPkw = new byte[0];
            byte[] blockPzd = new byte[0];
            switch(netDataBytes.Length)
            {
                // A 12-byte frame is ambiguous, so the caller's hasPkw decides: 8 PKW + 4 PZD, or
                // 12 bytes of PZD only.
                case TYPE1_OR_TYPE4_DATABLOCK_LENGTH:
                    if(hasPkw)
                    {
                        blockPkw = new byte[PKW_LENGTH];
                        blockPzd = new byte[TYPE_1_PZD_LENGTH];
                    }
                    else
                    {
                        blockPzd = new byte[TYPE_4_PZD_LENGTH];
                    }
                    break;
                case TYPE_2_DATABLOCK_LENGTH:
                    blockPkw = new byte[PKW_LENGTH];
                    blockPzd = new byte[TYPE_2_PZD_LENGTH];
                    break;
                case TYPE_3_DATABLOCK_LENGTH:
                    blockPzd = new byte[TYPE_3_PZD_LENGTH];
                    break;
                case TYPE_5_DATABLOCK_LENGTH:
                    blockPkw = new byte[PKW_LENGTH];
                    break;
            }
            
            Buffer.BlockCopy(netDataBytes, 0, blockPkw, 0, blockPkw.Length);
            Buffer.BlockCopy(netDataBytes, blockPkw.Length, blockPzd, 0, blockPzd.Length);

            InitPkwAndPzd(blockPkw, blockPzd);
        }

        public ushort PNU
        {
            get
            {
                if (hasPkw)
                {
                    // PNU is the low 12 bits of the first PKW word. For example, bytes 0x1A 0x2B
                    // give 0x0A2B, and the AK nibble 0x1 is dropped.
                    ushort res = pkw[0];
                    res <<= 8;
                    res &= 0x0F00;
                    res |= pkw[1];
                    return res;
                }
                else
                {
                    Log.Warn("Error getting PNU - Pkw not present");
                    throw new UssException("Pkw not present");
                }
            }
            set
            {
                if (!hasPkw)
                {
                    Log.Warn("PNU not set - pkw interface not present");
                    throw new UssException("PNU not set - pkw interface not present");
                }
                if (value > MaxPnu)
                {
                    Log.Warn("PNU not set - PNU outside range: " + value.ToString() );
                    throw new ArgumentOutOfRangeException("PNU not set - PNU outside range: " + value.ToString());
                }

                byte[] bytes = BitConverter.GetBytes(value);
                pkw[1] = bytes[0];
                // Clears only bits 0 to 2. Bit 3 of a previous value survives and is ORed with the
                // new high byte.
                pkw[0] &= 0xF8;
                // bytes[0] is the low byte on a little-endian host. With PNU at most 2047,
                // bytes[1] is at most 0x07.
                pkw[0] |= bytes[1];
            }
        }

        public byte AK
        {
            get
            {
                if (hasPkw)
                {
                    byte res = pkw[0];
                    // AK is the top nibble of the first PKW byte.
                    res >>= 4;
                    return res;
                }
                else
                {
                    Log.Warn( "Error getting AK - Pkw not present" );
                    throw new UssException("Pkw not present");
                }
            }
            set
            {
                if (!hasPkw)
                {
                    Log.Warn("AK not set - pkw interface not present");
                    throw new UssException("AK not set - pkw interface not present");
                }
                // Only the low four bits of the value survive the shift. Higher bits are lost
                // because the byte overflows.
                value <<= 4;
                pkw[0] &= 0x0F;
                pkw[0] |= value;
            }
        }

        public ushort IND
        {
            get
            {
                if (hasPkw)
                {
                    // Index is a big-endian 16-bit word in PKW bytes 2 to 3.
                    return (ushort)((pkw[2] << 8) | pkw[3]);
                }
                else
                {
                    Log.Warn("Error getting IND - Pkw not present");
                    throw new UssException("Pkw not present");
                }
            }
            set
            {
                if (hasPkw)
                {
                    pkw[2] = (byte)(value >> 8);
                    pkw[3] = (byte)value;
                }
                else
                {
                    Log.Warn("Error setting IND - pkw interface not present");
                    throw new UssException("Error setting IND - pkw interface not present");
                }
            }
        }
        public bool HasPKW
        {
            get
            {
                return hasPkw;
            }
        }
        public bool HasPZD
        {
            get
            {
                return pzdSize != 0;
            }
        }

        public uint PWE
        {
            get
            {
                if (hasPkw)
                {
                    byte[] pweBytes = new byte[4];
                    Buffer.BlockCopy(pkw, 4, pweBytes, 0, 4);

                    // PWE is big-endian in PKW bytes 4 to 7. Reversing it assumes a little-endian
                    // host, for example bytes 00 00 01 02 give 258.
                    Array.Reverse(pweBytes);
                    return BitConverter.ToUInt32(pweBytes, 0);
                }
                else
                {
                    Log.Warn("Error getting pwe - Pkw not present");
                    throw new UssException("Pkw not present");
                }
            }
            set
            {
                if (hasPkw)
                {
                    byte[] pweBytes = BitConverter.GetBytes(value);
                    Array.Reverse(pweBytes);
                    // The destination offset equals the length, which is 4, so the value lands in
                    // PKW bytes 4 to 7.
                    Buffer.BlockCopy(pweBytes, 0, pkw, pweBytes.Length, pweBytes.Length);
                }
                else
                {
                    Log.Warn("Pwe not set - Pkw not present");
                    throw new UssException("Pkw not present");
                }
            }
        }

        public byte[] NetDataBytes
        {
            get
            {
                byte pkwSize = 0;
                byte[] netDataBytes = null;
                if (hasPkw)
                {
                    // Assumes pkw is non-null whenever hasPkw is true.
                    pkwSize = (byte)pkw.Length; //only size 8
                }

                netDataBytes = new byte[pkwSize + pzdSize];
                if (hasPkw)
                {
                    pkw.CopyTo(netDataBytes, 0);
                }
                if (pzdSize > 0)
                {
                    pzd.CopyTo(netDataBytes, pkwSize);
                }
                return netDataBytes;
            }
        }
        public byte[] PKW
        {
            set
            {
                pkw = value;
                // Any array length is accepted here, unlike InitPkwAndPzd, which requires 8 bytes.
                hasPkw = value != null;
            }
        }
        public byte[] PZD
        {
            get
            {
                return pzd;
                
            }
            set
            {
                pzd = value;
                if (value != null)
                    pzdSize = (byte)value.Length;
                else
                    pzdSize = 0;
            }
        }

        private void InitPkwAndPzd(byte[] pkw, byte[] pzd)
        {
            this.pkw = pkw;
            if (pkw != null)
            {
                // A wrong-size PKW is still stored, but hasPkw stays as it was: false for a new
                // block.
                if (pkw.Length != PKW_LENGTH)
                {
                    Log.Warn("Unable to set PKW - Wrong size");
                }
                else
                {
                    this.hasPkw = true;
                }
            }
            else
            {
                this.hasPkw = false;
            }
            this.pzd = pzd;
            if (pzd != null)
            {
                pzdSize = (byte)pzd.Length;
            }
            else
            {
                pzdSize = 0;
            }

            if (Log.IsDebugEnabled)
                Log.Debug("UssNetDataBlock created - pkw size: " + (pkw == null ? 0 : pkw.Length) + " - pzd size: " + (pzd == null ? 0 : pzd.Length));
        }
    }
}
