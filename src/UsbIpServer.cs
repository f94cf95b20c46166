/*
 * Serves the USB/IP protocol on the loopback interface so a local client can list and import one
 * virtual card reader, then relays that reader's URBs. Serve answers the list and import requests.
 * After an import, UrbLoop reads SUBMIT and UNLINK headers and dispatches them by endpoint:
 * control requests are answered from fixed descriptors, and bulk-OUT commands run on the
 * CcidDevice on pool threads, with their replies paired to queued bulk-IN URBs. A second thread
 * per connection waits for device notifications and completes parked interrupt URBs. All replies
 * go through SendRet, and sendLock guards both the queues and socket writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace JaldeRix
{
    // USB/IP server on the loopback interface that exposes one virtual
    // CCID card reader and forwards its bulk commands to the CCID device.
    internal sealed class UsbIpServer
    {
        /// <summary>
        /// Written big-endian into the device record that DeviceInfo sends in both list and import
        /// replies.
        /// </summary>
        public const ushort Vendor = 0x1209;
        public const ushort Product = 0x0001;
        /// <summary>
        /// The only bus id served: an import naming any other id is refused, and DeviceInfo also
        /// ends the device path with it.
        /// </summary>
        public const string BusId = "1-1";
        private readonly int port;
        private readonly CcidDevice device;
        private readonly Action<string> log;

        private TcpListener listener;
        /// <summary>
        /// volatile because Stop clears it from another thread while the accept, URB and interrupt
        /// loops poll it.
        /// </summary>
        private volatile bool running;
        private Thread acceptThread;

        /// <summary>
        /// Guards the three queues and intrPending, and serializes every write to a client socket
        /// through SendRet.
        /// </summary>
        private readonly object sendLock = new object();
        /// <summary>
        /// Bulk-IN URBs (endpoint 2) waiting for a CCID reply; FlushBulkLocked pairs them with
        /// ccidReplies in arrival order.
        /// </summary>
        private readonly Queue<Urb> bulkIn = new Queue<Urb>();
        /// <summary>
        /// Interrupt-IN URBs (endpoint 3) parked until InterruptLoop has a notification for them.
        /// </summary>
        private readonly Queue<Urb> intrIn = new Queue<Urb>();
        /// <summary>
        /// Finished CCID replies waiting for a bulk-IN URB to carry them to the host.
        /// </summary>
        private readonly Queue<byte[]> ccidReplies = new Queue<byte[]>();
        /// <summary>
        /// Set once an import succeeds; read here only so the import message is logged the first
        /// time.
        /// </summary>
        public volatile bool Imported;
        private int dbgCount;
        /// <summary>
        /// Holds at most one notification that arrived while no interrupt URB was parked; a newer
        /// one replaces it, and the next endpoint-3 URB takes it.
        /// </summary>
        private byte[] intrPending;
        private readonly string serial = "FENNELIO-PCSC-000001";
        /// <summary>
        /// A received URB kept until it can be completed; only Seq and Ep are used when replying.
        /// </summary>
        private sealed class Urb
        {
            public uint Seq;
            public int Ep;
            public byte[] Setup;
            public byte[] Data;
        }

        public UsbIpServer(int port, CcidDevice device, Action<string> log)
        {
            this.port = port;
            this.device = device;
            this.log = log;
        }

        public void Start()
        {
            if (running) return;
            listener = new TcpListener(IPAddress.Loopback, port);
            // Set before Start so the port can be bound again soon after an earlier listener
            // closed.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket,
                SocketOptionName.ReuseAddress, true);
            listener.Start();
            running = true;
            acceptThread = new Thread(AcceptLoop);
            acceptThread.IsBackground = true;
            acceptThread.Start();
            log("USB/IP 虚拟设备服务已启动 127.0.0.1:" + port);
        }

        public void Stop()
        {
            // Clearing running before stopping the listener means the exception AcceptTcpClient
            // then throws ends AcceptLoop instead of causing a retry.
            running = false;
            try { if (listener != null) listener.Stop(); } catch { }
            listener = null;
        }

        private void AcceptLoop()
        {
            while (running)
            {
                try
                {
                    // Each client gets its own background thread, so a connection held open by
                    // UrbLoop does not block later list or import requests.
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
                catch
                {
                    // Pauses after an accept failure while still running, so a persistent error
                    // does not spin the loop.
                    if (running) Thread.Sleep(100);
                }
            }
        }

        private static string NewSerial() { return "000001"; }

        /// <summary>
        /// Builds a USB string descriptor: a length byte that counts itself, type byte 3, then the
        /// UTF-16LE text; the 20-character serial yields 40 + 2 = 42 bytes.
        /// </summary>
        private static byte[] UsbString(string s)
        {
            byte[] data = Encoding.Unicode.GetBytes(s);
            byte[] r = new byte[data.Length + 2];
            r[0] = (byte)r.Length;
            r[1] = 3;
            Array.Copy(data, 0, r, 2, data.Length);
            return r;
        }

        private static byte[] Configuration()
        {
            // Entries are appended in the order the host walks them and total 9 + 9 + 54 + 7 + 7 +
            // 7 = 93 bytes; a host asking for fewer gets a prefix, trimmed in HandleControl.
            List<byte> cfg = new List<byte>();
            // Configuration with a single CCID interface:
            //   bulk-OUT 0x01, bulk-IN 0x82, interrupt-IN 0x83
            cfg.AddRange(new byte[]{9,2,93,0,1,1,0,0x80,50});
            // #0 CCID interface
            cfg.AddRange(new byte[]{9,4,0,0,3,0x0B,0,0,0});
            // The 54-byte class-specific block is filled with little-endian values via
            // CcidDevice.WriteU32; untouched bytes stay zero.
            byte[] classDesc = new byte[54];
            classDesc[0]=54; classDesc[1]=0x21; classDesc[2]=0x10; classDesc[3]=0x01;
            classDesc[4]=0; classDesc[5]=1; CcidDevice.WriteU32(classDesc,6,2); CcidDevice.WriteU32(classDesc,10,4000);
            CcidDevice.WriteU32(classDesc,14,4000); CcidDevice.WriteU32(classDesc,19,0x2A00);
            CcidDevice.WriteU32(classDesc,23,0x2A00); CcidDevice.WriteU32(classDesc,28,254);
            CcidDevice.WriteU32(classDesc,40,0x0204BA); CcidDevice.WriteU32(classDesc,44,0x010F);
            classDesc[53]=1;
            cfg.AddRange(classDesc);
            cfg.AddRange(new byte[]{7,5,1,2,64,0,0});
            cfg.AddRange(new byte[]{7,5,0x82,2,64,0,0});
            cfg.AddRange(new byte[]{7,5,0x83,3,2,0,16});
            return cfg.ToArray();
        }

        /// <summary>
        /// Builds the fixed 312-byte device record: a NUL-padded path in bytes 0–255, the bus id in
        /// 256–287, then big-endian fields from offset 288, including vendor and product.
        /// </summary>
        private static byte[] DeviceInfo()
        {
            byte[] r = new byte[312];
            byte[] path = Encoding.ASCII.GetBytes("/fennelio/virtual/usb/" + BusId);
            byte[] busid = Encoding.ASCII.GetBytes(BusId);
            // Copying at most 255 and 31 bytes keeps each string inside its field and always
            // leaves a terminating NUL.
            Array.Copy(path, 0, r, 0, Math.Min(path.Length, 255));
            Array.Copy(busid, 0, r, 256, Math.Min(busid.Length, 31));
            PutBE32(r, 288, 1); PutBE32(r, 292, 1); PutBE32(r, 296, 2);
            PutBE16(r, 300, Vendor); PutBE16(r, 302, Product); PutBE16(r, 304, 0x0100);
            r[306] = 0; r[307] = 0; r[308] = 0; r[309] = 1; r[310] = 1; r[311] = 1;
            return r;
        }

        /// <summary>
        /// USB/IP headers are big-endian, unlike the little-endian setup packet decoded in
        /// HandleControl; e.g. PutBE32 of 3 writes 00 00 00 03.
        /// </summary>
        private static void PutBE32(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16);
            b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }

        private static void PutBE16(byte[] b, int o, ushort v)
        {
            b[o] = (byte)(v >> 8); b[o + 1] = (byte)v;
        }

        private static uint BE32(byte[] b, int o)
        {
            return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];
        }

        private static ushort BE16(byte[] b, int o)
        {
            return (ushort)((b[o] << 8) | b[o + 1]);
        }

        private static void WriteAll(NetworkStream s, byte[] data)
        {
            s.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Handles one connection: reads the 8-byte operation header and closes without reply on
        /// any version other than 0x0111.
        /// </summary>
        private void Serve(TcpClient client)
        {
            NetworkStream s = client.GetStream();
            try
            {
                byte[] cmd = new byte[8];
                ReadExact(s, cmd, 8);
                ushort ver = BE16(cmd, 0), code = BE16(cmd, 2);
                if (ver != 0x0111) return;
                // Device-list request: answered with one device and one interface entry, after
                // which the connection closes.
                if (code == 0x8005)
                {
                    // USBIP_RET_DEVLIST layout:
                    // header, uint32 count, then each device followed by its interfaces.
                    byte[] hdr = new byte[8]; PutBE16(hdr, 0, 0x0111); PutBE16(hdr, 2, 0x0005); WriteAll(s, hdr);
                    byte[] cnt = new byte[4]; PutBE32(cnt, 0, 1); WriteAll(s, cnt);
                    WriteAll(s, DeviceInfo());
                    WriteAll(s, new byte[]{0x0B, 0, 0, 0}); // CCID interface
                    return;
                }
                // Import request: a 32-byte NUL-padded bus id follows the header.
                if (code == 0x8003)
                {
                    byte[] busid = new byte[32]; ReadExact(s, busid, 32);
                    string asked = Encoding.ASCII.GetString(busid).TrimEnd('\0');
                    byte[] res = new byte[8]; PutBE16(res, 0, 0x0111); PutBE16(res, 2, 0x0003);
                    // A mismatch gets status 1 and no device record, and the connection then
                    // closes.
                    if (asked != BusId) { PutBE32(res, 4, 1); WriteAll(s, res); return; }
                    WriteAll(s, res); WriteAll(s, DeviceInfo());
                    if (!Imported) log("USBip 客户端已导入虚拟读卡器");
                    Imported = true;
                    // After a successful import the same socket carries URB traffic until it fails
                    // or the server stops; the exception that ends it is logged below.
                    UrbLoop(s);
                }
            }
            catch (Exception ex)
            {
                log("USB/IP 连接结束: " + ex.Message);
            }
            finally { try { client.Close(); } catch { } }
        }

        /// <summary>
        /// Loops because one Read may return fewer bytes than asked; a zero-byte read means the
        /// peer closed and becomes an IOException that ends the connection.
        /// </summary>
        private static void ReadExact(NetworkStream s, byte[] b, int n)
        {
            int got = 0;
            while (got < n)
            {
                int r = s.Read(b, got, n - got);
                if (r <= 0) throw new IOException("连接已关闭");
                got += r;
            }
        }

        private static string Hex8(byte[] b){StringBuilder sb=new StringBuilder();for(int i=0;i<b.Length;i++)sb.Append(b[i].ToString("X2"));return sb.ToString();}
        private void UrbLoop(NetworkStream s)
        {
            lock (sendLock)
            {
                // Cleared so URBs and replies left from an earlier connection are not paired with
                // this one's.
                bulkIn.Clear(); intrIn.Clear(); ccidReplies.Clear(); intrPending = null;
            }
            // Each imported connection gets its own interrupt thread writing to the same stream.
            new Thread(() => InterruptLoop(s)) { IsBackground = true }.Start();
            while (running)
            {
                // Every URB starts with a 48-byte big-endian header: command, seq number,
                // direction, endpoint and transfer length, with the setup packet in its last 8
                // bytes.
                byte[] hdr = new byte[48]; ReadExact(s, hdr, 48);
                uint cmd = BE32(hdr, 0), seq = BE32(hdr, 4), dir = BE32(hdr, 12);
                int ep = (int)BE32(hdr, 16), tlen = (int)BE32(hdr, 24);
                byte[] setup = new byte[8]; Array.Copy(hdr, 40, setup, 0, 8);
                // UNLINK (command 2) drops the queued URB whose seq number is at offset 20 and is
                // answered at once with RET_UNLINK (4) and status 0.
                if (cmd == 0x00000002)
                {
                    lock (sendLock) foreach (Queue<Urb> q in new[] { bulkIn, intrIn })
                    {
                        Urb[] kept = q.ToArray(); q.Clear();
                        foreach (Urb u in kept) if (u.Seq != BE32(hdr, 20)) q.Enqueue(u);
                    }
                    SendRet(s, 0x00000004, seq, dir, ep, 0, null); continue;
                }
                // Any command other than SUBMIT (1) is skipped after its header.
                if (cmd != 0x00000001)
                {
                    continue;
                }
                if (ep != 0) log("URB ep=" + ep + " dir=" + dir + " len=" + tlen);
                else if (dbgCount < 20) { dbgCount++; log("URB ep=0 dir=" + dir + " len=" + tlen + " setup=" + Hex8(setup)); }
                byte[] outData = null;
                // Only OUT transfers carry a payload after the header; a length outside 0..65535
                // throws, which ends the connection via Serve.
                if (dir == 0 && (tlen < 0 || tlen > 0xFFFF))
                    throw new IOException("URB 长度无效: " + tlen);
                if (dir == 0 && tlen > 0)
                {
                    outData = new byte[tlen]; ReadExact(s, outData, tlen);
                }
                if (ep == 0)
                {
                    HandleControl(s, seq, dir, setup, outData, tlen);
                }
                else if (ep == 1)
                {
                    // Complete the bulk-OUT URB at once and run the CCID
                    // command in the background; its reply goes to bulk-IN.
                        SendRet(s, 0x00000003, seq, dir, ep, 0, null, outData == null ? 0 : outData.Length);
                        // The completion reports the OUT length as actual without echoing data.
                        // Commands shorter than the 10-byte CCID header are acknowledged but never
                        // executed.
                        if (outData != null && outData.Length >= 10)
                        {
                            log("CCID 命令 " + outData[0].ToString("X2") + " seq=" + outData[6] + " len=" + (outData.Length - 10));
                            // The command runs on a pool thread so the URB loop keeps reading; if
                            // the host submits its bulk-IN URB before the reply exists, the URB
                            // waits in bulkIn until the reply is queued.
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                byte[] rep;
                                // If Execute throws, the catch queues a 10-byte failure reply with
                                // the command's slot and seq so a waiting bulk-IN URB still completes.
                                try { rep = device.Execute((byte[])o); log("CCID 回复 " + rep[0].ToString("X2") + " len=" + (rep.Length - 10) + " status=" + rep[7].ToString("X2") + " err=" + rep[8].ToString("X2")); }
                                catch (Exception ex) { log("CCID 处理异常: " + ex.Message); rep = new byte[]{0x81,0,0,0,0,((byte[])o)[5],((byte[])o)[6],0x42,0xFE,0}; }
                                // Enqueue and flush happen under the same lock as the endpoint-2
                                // path, so whichever of reply or URB arrives second sends the
                                // pair. A reply whose connection has closed is dropped, so that
                                // no later connection's URB takes it.
                                try { lock (sendLock) { if (s.CanWrite) { ccidReplies.Enqueue(rep); FlushBulkLocked(s); } } }
                                catch (Exception ex) { log("USB/IP 连接结束: " + ex.Message); }
                            }, outData);
                        }
                }
                else if (ep == 2)
                {
                    lock (sendLock)
                    {
                        Urb u = new Urb(); u.Seq = seq; u.Ep = ep; u.Setup = setup;
                        bulkIn.Enqueue(u);
                        FlushBulkLocked(s);
                    }
                }
                else if (ep == 3)
                {
                    // Interrupt-IN: deliver a pending notification, or park
                    // the URB until the device raises one.
                    byte[] pending = null;
                    // The pending notification is taken under the lock, but sent outside it;
                    // SendRet takes the lock itself.
                    // The URB is parked under the same lock, so that no notification can land in
                    // intrPending between the check and the parking.
                    lock (sendLock)
                    {
                        if (intrPending != null) { pending = intrPending; intrPending = null; }
                        else
                        {
                            Urb u = new Urb(); u.Seq = seq; u.Ep = ep; u.Setup = setup;
                            intrIn.Enqueue(u);
                        }
                    }
                    if (pending != null) SendRet(s, 0x00000003, seq, dir, ep, 0, pending);
                }
                else
                {
                    // Any other endpoint is completed with status -32 and no data.
                    SendRet(s, 0x00000003, seq, dir, ep, unchecked((uint)-32), null);
                }
            }
        }

        /// <summary>
        /// Caller must hold sendLock. Replies and URBs match first-in first-out; e.g. two queued
        /// replies and one URB send the first reply and keep the second. SendRet re-enters
        /// sendLock, which Monitor allows for the owning thread.
        /// </summary>
        private void FlushBulkLocked(NetworkStream s)
        {
            while (bulkIn.Count > 0 && ccidReplies.Count > 0)
            {
                Urb u = bulkIn.Dequeue();
                byte[] r = ccidReplies.Dequeue();
                SendRet(s, 0x00000003, u.Seq, 1, u.Ep, 0, r);
            }
        }

        /// <summary>
        /// Runs per connection until the server stops, TakeNotification throws, or a send fails; a
        /// null result means nothing to deliver this round.
        /// </summary>
        private void InterruptLoop(NetworkStream s)
        {
            try
            {
                // Ends with its connection, so that it takes no notification meant for a later one.
                while (running && s.CanWrite)
                {
                    byte[] evt;
                    try { evt = device.TakeNotification(200); }
                    catch { break; }
                    if (evt != null)
                    {
                        Urb u = null;
                        lock (sendLock)
                        {
                            if (s.CanWrite && intrIn.Count > 0) u = intrIn.Dequeue();
                            // continue inside the lock also releases it; with no parked URB, or
                            // this connection closed, the event waits in intrPending for the next
                            // endpoint-3 URB.
                            if (u == null) { intrPending = evt; continue; }
                        }
                        SendRet(s, 0x00000003, u.Seq, 1, u.Ep, 0, evt);
                    }
                }
            }
            catch (Exception ex) { log("中断端点结束: " + ex.Message); }
        }

        /// <summary>
        /// Setup fields are little-endian, unlike the USB/IP header; wLength caps how much data is
        /// returned.
        /// </summary>
        private void HandleControl(NetworkStream s, uint seq, uint dir, byte[] setup, byte[] outData, int outLen)
        {
            byte bm = setup[0], req = setup[1];
            ushort val = (ushort)(setup[2] | (setup[3] << 8));
            int wLen = setup[6] | (setup[7] << 8);
            byte[] resp = null;
            uint status = 0;
            if (dir == 0)
            {
                // OUT requests are only acknowledged: request 9 also calls device.Notify, and
                // class request 1 to the interface (bmRequestType 0x21) calls device.Invalidate;
                // any other gets status -32.
                if (req == 9 || req == 11 || req == 1 || req == 3 || req == 7)
                {
                    if (req == 9) device.Notify();
                    if (bm == 0x21 && req == 1) device.Invalidate();
                }
                else status = unchecked((uint)-32);
                SendRet(s, 0x00000003, seq, dir, 0, status, null);
                return;
            }
            // For GET_DESCRIPTOR (request 6) the high byte of wValue selects the type and the low
            // byte the index; an unknown type or index leaves resp null, so an empty reply with
            // status 0 is sent.
            int descType = (val >> 8) & 0xFF, descIndex = val & 0xFF;
            if (req == 6)
            {
                if (descType == 1) resp = DeviceDescriptor;
                else if (descType == 2)
                {
                    resp = Configuration();
                }
                else if (descType == 3)
                {
                    if (descIndex == 0) resp = StringZero;
                    else if (descIndex == 1) resp = StringManu;
                    else if (descIndex == 2) resp = StringProd;
                    else if (descIndex == 3) resp = UsbString(serial);
                }
            }
            else if (req == 0) resp = new byte[] { 0, 0 };       // GET_STATUS
            else if (req == 8) resp = new byte[] { 1 };          // GET_CONFIGURATION
            else if (req == 10) resp = new byte[] { 0 };         // alt=0
            else if (bm == 0xA1)
            {
                // CCID class requests: GET_CLOCK_FREQUENCIES, GET_DATA_RATES, ABORT.
                if (req == 2) resp = new byte[] { 0xA0, 0x0F, 0, 0 };
                else if (req == 3) resp = new byte[] { 0, 0x2A, 0, 0 };
                else if (req == 1) { device.Invalidate(); resp = new byte[0]; }
                else status = unchecked((uint)-32);
            }
            else status = unchecked((uint)-32);
            // Trim to wLength; e.g. a request for 9 bytes of the 93-byte configuration returns
            // only its first 9.
            if (resp != null && resp.Length > wLen)
            {
                byte[] trimmed = new byte[wLen]; Array.Copy(resp, 0, trimmed, 0, wLen);
                resp = trimmed;
            }
            SendRet(s, 0x00000003, seq, dir, 0, status, resp);
        }

        private void SendRet(NetworkStream s, uint cmd, uint seq, uint dir, int ep, uint status, byte[] data)
        {
            SendRet(s, cmd, seq, dir, ep, status, data, data == null ? 0 : data.Length);
        }

        /// <summary>
        /// Fills only command, seq, status (offset 20) and actual length (offset 24); other header
        /// fields stay zero. actual may differ from the data length, as for bulk-OUT, where nothing
        /// is echoed.
        /// </summary>
        private void SendRet(NetworkStream s, uint cmd, uint seq, uint dir, int ep, uint status, byte[] data, int actual)
        {
            if (data == null) data = new byte[0];
            byte[] hdr = new byte[48];
            PutBE32(hdr, 0, cmd); PutBE32(hdr, 4, seq);
            PutBE32(hdr, 20, status); PutBE32(hdr, 24, (uint)actual);
            // Header and data go out under one lock so frames from the URB, interrupt and pool
            // threads never interleave.
            lock (sendLock)
            {
                WriteAll(s, hdr);
                if (data.Length > 0) WriteAll(s, data);
            }
        }

        private static readonly byte[] DeviceDescriptor = new byte[]{18,1,0,2,0,0,0,64,0x09,0x12,0x01,0x00,0x00,0x01,1,2,3,1};
        private static readonly byte[] StringZero = new byte[]{4,3,9,4};
        private static readonly byte[] StringManu = UsbString("");
        private static readonly byte[] StringProd = UsbString("Example ACR122 Compatible CPU Reader");
    }
}
