/*
 * The virtual CCID reader behind UsbIpServer: one slot whose card is the one the phone holds.
 * Execute answers each PC_to_RDR message from bulk-OUT with its RDR_to_PC reply, relaying power-on
 * and APDUs to the phone through the session's Request. Card changes from the session and
 * SET_CONFIGURATION queue NotifySlotChange messages, which the interrupt loop takes.
 */
using System;
using System.Collections.Concurrent;

namespace JaldeRix
{
    internal sealed class CcidDevice
    {
        private const byte IccMute = 0xFE;
        private readonly BlockingCollection<byte[]> notifications = new BlockingCollection<byte[]>();
        /// <summary>
        /// Set by IccPowerOn; dropped by power-off, ABORT and every card change.
        /// </summary>
        private volatile bool powered;

        /// <summary>
        /// The phone session whose Card is the slot's card; null until Program hands it on.
        /// </summary>
        public PhoneSession Session { get; set; }

        private CardInfo Card { get { PhoneSession s = Session; return s == null ? null : s.Card; } }

        /// <summary>
        /// Little-endian, as in the CCID descriptor and message headers; e.g. 271 gives 0F 01 00 00.
        /// </summary>
        public static void WriteU32(byte[] b, int offset, uint value)
        {
            b[offset] = (byte)value; b[offset + 1] = (byte)(value >> 8);
            b[offset + 2] = (byte)(value >> 16); b[offset + 3] = (byte)(value >> 24);
        }

        /// <summary>
        /// The session's cardChanged handler; null means the card left or the session ended.
        /// </summary>
        public void OnCardChanged(CardInfo card)
        {
            powered = false;
            QueueChange(card != null);
        }

        public void Notify()
        {
            QueueChange(Card != null);
        }

        public void Invalidate()
        {
            powered = false;
        }

        /// <summary>
        /// NotifySlotChange: bit 0 is the card's presence, bit 1 that it changed.
        /// </summary>
        private void QueueChange(bool present)
        {
            notifications.Add(new byte[] { 0x50, (byte)(present ? 3 : 2) });
        }

        public byte[] TakeNotification(int timeoutMs)
        {
            byte[] n;
            return notifications.TryTake(out n, timeoutMs) ? n : null;
        }

        /// <summary>
        /// Takes a 10-byte header (type, dwLength, bSlot, bSeq, 3 bytes) and the data after it, and
        /// returns the reply with the same bSlot and bSeq. A failure sets bit 6 of bStatus and
        /// bError: 5 for a slot other than 0, 0 for an unknown type, 0xFE for no card, a card not
        /// powered or no reply from the phone.
        /// </summary>
        public byte[] Execute(byte[] command)
        {
            byte[] data = new byte[command.Length - 10];
            Array.Copy(command, 10, data, 0, data.Length);
            CardInfo card = Card;
            if (command[5] != 0) return Reply(0x81, command, card, 5, null);
            switch (command[0])
            {
                case 0x62: // IccPowerOn
                    if (card == null || Session.Request("connect", card, null) == null)
                        return Reply(0x80, command, card, IccMute, null);
                    powered = true;
                    return Reply(0x80, command, card, -1, Atr(card.Hist));
                case 0x63: // IccPowerOff
                    powered = false;
                    return Reply(0x81, command, card, -1, null);
                case 0x65: // GetSlotStatus
                case 0x72: // Abort
                    return Reply(0x81, command, card, -1, null);
                case 0x6F: // XfrBlock
                    byte[] resp = card == null || !powered ? null : Session.Request("apdu", card, data);
                    return Reply(0x80, command, card, resp == null ? IccMute : -1, resp);
                case 0x6C: // GetParameters
                case 0x6D: // ResetParameters
                case 0x61: // SetParameters
                    // T=1: Fi/Di, TCCKS (LRC), guard time, BWI/CWI, clock stop, IFSC, NAD.
                    return Reply(0x82, command, card, -1, new byte[] { 0x11, 0x10, 0, 0x4D, 0, 0xFE, 0 });
                default:
                    return Reply(0x81, command, card, 0, null);
            }
        }

        /// <summary>
        /// As a contactless PC/SC reader builds it: 3B, 8n, 80, 01, the n historical bytes, then TCK,
        /// the XOR of the bytes from 8n through the last historical byte.
        /// </summary>
        private static byte[] Atr(byte[] hist)
        {
            byte[] atr = new byte[hist.Length + 5];
            atr[0] = 0x3B; atr[1] = (byte)(0x80 | hist.Length); atr[2] = 0x80; atr[3] = 0x01;
            Array.Copy(hist, 0, atr, 4, hist.Length);
            for (int i = 1; i < atr.Length - 1; i++) atr[atr.Length - 1] ^= atr[i];
            return atr;
        }

        /// <summary>
        /// error -1 means success. bStatus holds the card's state: 0 present and powered, 1 present,
        /// 2 absent. Byte 9 is 0 for DataBlock and SlotStatus and the protocol (T=1) for Parameters.
        /// </summary>
        private byte[] Reply(byte type, byte[] command, CardInfo card, int error, byte[] data)
        {
            if (data == null) data = new byte[0];
            byte[] r = new byte[10 + data.Length];
            r[0] = type; WriteU32(r, 1, (uint)data.Length);
            r[5] = command[5]; r[6] = command[6];
            r[7] = (byte)(card == null ? 2 : powered ? 0 : 1);
            if (error >= 0) { r[7] |= 0x40; r[8] = (byte)error; }
            if (type == 0x82) r[9] = 1;
            Array.Copy(data, 0, r, 10, data.Length);
            return r;
        }
    }
}
