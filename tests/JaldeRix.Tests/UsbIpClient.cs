using System;
using System.Net.Sockets;
using Xunit;

namespace JaldeRix.Tests
{
    /// <summary>
    /// The host side of USB/IP, enough to list, import and submit one URB at a time.
    /// </summary>
    internal sealed class UsbIpClient : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly NetworkStream s;
        private uint seq;
        /// <summary>
        /// The seq number of the last RET_SUBMIT that Ret read.
        /// </summary>
        public uint RetSeq;

        public UsbIpClient(int port)
        {
            tcp = new TcpClient("127.0.0.1", port);
            s = tcp.GetStream();
            s.ReadTimeout = 10000;
        }

        /// <summary>
        /// Sends an operation request and returns the reply's status.
        /// </summary>
        public uint Op(ushort code, byte[] body)
        {
            Write(Be(0x01110000u | code), Be(0), body);
            byte[] r = Read(8);
            return BeAt(r, 4);
        }

        public byte[] Read(int n)
        {
            byte[] b = new byte[n];
            for (int got = 0; got < n; )
            {
                int r = s.Read(b, got, n - got);
                if (r <= 0) throw new System.IO.IOException("closed");
                got += r;
            }
            return b;
        }

        public void Submit(int ep, int dir, int length, byte[] setup, byte[] data)
        {
            Write(Be(1), Be(++seq), Be(0x10002), Be((uint)dir), Be((uint)ep), Be(0), Be((uint)length),
                new byte[12], setup ?? new byte[8], data ?? new byte[0]);
        }

        /// <summary>
        /// Reads the next RET_SUBMIT, with its data when dataIn, and checks its status is 0.
        /// </summary>
        public byte[] Ret(bool dataIn)
        {
            byte[] h = Read(48);
            Assert.Equal(3u, BeAt(h, 0));
            RetSeq = BeAt(h, 4);
            Assert.Equal(0u, BeAt(h, 20));
            return dataIn ? Read((int)BeAt(h, 24)) : new byte[0];
        }

        /// <summary>
        /// Sends UNLINK for the URB with the given seq number and checks the RET_UNLINK.
        /// </summary>
        public void Unlink(uint target)
        {
            Write(Be(2), Be(++seq), Be(0x10002), Be(0), Be(0), Be(target), new byte[24]);
            Assert.Equal(4u, BeAt(Read(48), 0));
        }

        public byte[] Control(string setupHex)
        {
            byte[] setup = CardInfo.Hex(setupHex, 8);
            int dir = setup[0] >> 7;
            Submit(0, dir, dir == 1 ? setup[6] | (setup[7] << 8) : 0, setup, null);
            return Ret(dir == 1);
        }

        /// <summary>
        /// Submits a CCID message on bulk-OUT and a bulk-IN URB for its reply, which ReplyHex reads.
        /// </summary>
        public void Ccid(string hex)
        {
            byte[] msg = CardInfo.Hex(hex, 300);
            Submit(1, 0, msg.Length, null, msg);
            Submit(2, 1, 271, null, null);
            Ret(false);
        }

        public string ReplyHex()
        {
            return PhoneSession.Hex(Ret(true));
        }

        private void Write(params byte[][] parts)
        {
            foreach (byte[] p in parts) s.Write(p, 0, p.Length);
        }

        private static byte[] Be(uint v)
        {
            return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        public static uint BeAt(byte[] b, int o)
        {
            return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
