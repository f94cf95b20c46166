/*
 * Runs UsbIpServer with a CcidDevice whose session belongs to a FakePhone paired in the
 * constructor, and drives them through UsbIpClient as a USB/IP host would: listing, importing bus
 * id 1-1, control transfers, CCID messages on the bulk endpoints and the interrupt endpoint. xUnit
 * builds a new instance for each test, so each test has its own port, server and phone, and
 * Dispose stops them. Requests that reach the phone are answered from the test through FakePhone,
 * and replies are compared as hex strings. ExecuteFailures calls Execute directly, without USB/IP.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace JaldeRix.Tests
{
    /// <summary>
    /// UsbIpServer and CcidDevice joined to a paired PhoneSession as Program joins them.
    /// </summary>
    public class UsbIpTests : IDisposable
    {
        private readonly CcidDevice device = new CcidDevice();
        private readonly UsbIpServer server;
        private readonly FakePhone phone;
        private readonly int port;

        public UsbIpTests()
        {
            // Binding port 0 obtains a free port, which is released again for the server to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new UsbIpServer(port, device, s => { });
            server.Start();
            // Wired as Program wires them: card changes go to the device, and the device reads its
            // card from this session.
            phone = new FakePhone(device.OnCardChanged);
            device.Session = phone.Session;
            phone.Pair("type", "welcome");
        }

        public void Dispose()
        {
            server.Stop();
            phone.Dispose();
        }

        private void Tap()
        {
            // These historical bytes produce the ATR that PowerOn expects; WaitFor covers the
            // delay before the session holds the card.
            phone.Send("type", "card", "card", "t1", "uid", "04A1B2C3", "hist", "8073C821");
            FakePhone.WaitFor(() => phone.Session.Card != null);
        }

        private static byte[] BusId(string id)
        {
            byte[] b = new byte[32];
            Encoding.ASCII.GetBytes(id).CopyTo(b, 0);
            return b;
        }

        private UsbIpClient Import()
        {
            UsbIpClient c = new UsbIpClient(port);
            // Import request 0x8003 for bus id 1-1; status 0 is followed by a 312-byte device
            // record, which is read and discarded.
            Assert.Equal(0u, c.Op(0x8003, BusId("1-1")));
            c.Read(312);
            return c;
        }

        private void PowerOn(UsbIpClient c)
        {
            // IccPowerOn with no data, slot 0, seq 1. The ATR is 3B 84 80 01 80 73 C8 21 plus TCK,
            // where 84^80^01^80^73^C8^21 = 1F. bStatus 00 means present and powered.
            c.Ccid("62000000000001000000");
            Assert.Equal("connect", phone.Answer("")["op"]);
            Assert.Equal("800900000000010000003B8480018073C8211F", c.ReplyHex());
        }

        [Fact]
        public void DeviceListHasOneReader()
        {
            using (UsbIpClient c = new UsbIpClient(port))
            {
                Assert.Equal(0u, c.Op(0x8005, new byte[0]));
                // One device, then its 312-byte record with the bus id at byte 256 and vendor and
                // product 1209 0001 at byte 300 (hex offset 600), then one 4-byte interface entry
                // whose class 0x0B is smart card.
                Assert.Equal(1u, UsbIpClient.BeAt(c.Read(4), 0));
                byte[] rec = c.Read(312);
                Assert.Equal("1-1", Encoding.ASCII.GetString(rec, 256, 32).TrimEnd('\0'));
                Assert.Equal("12090001", PhoneSession.Hex(rec).Substring(600, 8));
                Assert.Equal(0x0B, c.Read(4)[0]);
            }
        }

        [Fact]
        public void ImportServesOnlyBusId11()
        {
            using (UsbIpClient other = new UsbIpClient(port))
            {
                // Any bus id other than 1-1 gets status 1.
                Assert.Equal(1u, other.Op(0x8003, BusId("2-1")));
            }
            using (UsbIpClient c = Import()) { }
        }

        [Fact]
        public void DescriptorsAreTrimmedToWLength()
        {
            using (UsbIpClient c = Import())
            {
                // wLength 0x12 returns the 18-byte device descriptor. wLength 9 trims the
                // configuration descriptor to its header, whose wTotalLength 5D 00 is 93, so
                // asking for 255 bytes yields all 93.
                Assert.Equal("120100020000004009120100000101020301", PhoneSession.Hex(c.Control("8006000100001200")));
                Assert.Equal("09025D000101008032", PhoneSession.Hex(c.Control("8006000200000900")));
                Assert.Equal(93, c.Control("800600020000FF00").Length);
            }
        }

        [Fact]
        public void SetConfigurationNotifiesParkedInterrupt()
        {
            using (UsbIpClient c = Import())
            {
                // SET_CONFIGURATION queues a notification; with no card tapped, the interrupt URB
                // submitted afterward reads 50 02, absent and changed.
                c.Control("0009010000000000");
                c.Submit(3, 1, 2, null, null);
                Assert.Equal("5002", PhoneSession.Hex(c.Ret(true)));
            }
        }

        [Fact]
        public void PowerOnGivesAtrFromHistoricalBytes()
        {
            Tap();
            using (UsbIpClient c = Import()) PowerOn(c);
        }

        [Fact]
        public void XfrBlockRelaysApduToPhone()
        {
            Tap();
            using (UsbIpClient c = Import())
            {
                PowerOn(c);
                c.Ccid("6F07000000000200000000A4040002A000");
                Assert.Equal("00A4040002A000", phone.Answer("6A82")["apdu"]);
                Assert.Equal("800200000000020000006A82", c.ReplyHex());
            }
        }

        [Fact]
        public void CardLeavingCompletesParkedInterrupt()
        {
            Tap();
            // An earlier connection's interrupt loop must not take this one's notifications; this
            // one learns of the card from SET_CONFIGURATION, as a host's does.
            using (Import()) Thread.Sleep(300);
            Thread.Sleep(400);
            using (UsbIpClient c = Import())
            {
                c.Control("0009010000000000");
                c.Submit(3, 1, 2, null, null);
                // 50 03 means present and changed.
                Assert.Equal("5003", PhoneSession.Hex(c.Ret(true)));
                PowerOn(c);
                // This interrupt URB is parked before the card leaves; the leave message completes
                // it with 50 02.
                c.Submit(3, 1, 2, null, null);
                phone.Send("type", "card");
                Assert.Equal("5002", PhoneSession.Hex(c.Ret(true)));
                c.Ccid("6F07000000000300000000A4040002A000");
                // bStatus 42 is absent (2) with the failure bit 40, and bError FE is the no-card
                // error.
                Assert.Equal("8000000000000342FE00", c.ReplyHex());
            }
        }

        [Fact]
        public void UnlinkedBulkInUrbTakesNoReply()
        {
            Tap();
            using (UsbIpClient c = Import())
            {
                // Seq 1 is unlinked (the unlink itself takes seq 2), so PowerOn's bulk-OUT is seq
                // 3 and its reply must come on bulk-IN seq 4, not on the unlinked URB.
                c.Submit(2, 1, 271, null, null);
                c.Unlink(1);
                PowerOn(c);
                Assert.Equal(4u, c.RetSeq);
            }
        }

        [Fact]
        public void RepliesForADroppedConnectionGoNowhere()
        {
            Tap();
            using (UsbIpClient c = Import())
            {
                // Power-ons with seq 7 and 8 reach the phone as two requests, and the connection
                // closes before either is answered.
                c.Ccid("62000000000007000000");
                c.Ccid("62000000000008000000");
            }
            Dictionary<string, object> first = phone.Read("request"), second = phone.Read("request");
            Thread.Sleep(400);
            // Answered after the close, then after a new import.
            phone.Send("type", "reply", "id", first["id"], "card", "t1", "ok", true, "data", "");
            Thread.Sleep(200);
            // Neither late reply may appear on the new connection: PowerOn expects its own reply,
            // with seq 01, as the next RET_SUBMIT.
            using (UsbIpClient c = Import())
            {
                phone.Send("type", "reply", "id", second["id"], "card", "t1", "ok", true, "data", "");
                Thread.Sleep(200);
                PowerOn(c);
            }
        }

        [Fact]
        public async Task ExecuteFailures()
        {
            // Execute blocks on a phone request, so the power-on runs on a task while the test
            // answers the phone.
            Func<string, string> execute = hex => PhoneSession.Hex(device.Execute(CardInfo.Hex(hex, 300)));
            // No card, then a card not yet powered, then no good reply from the phone.
            Assert.Equal("8000000000000142FE00", execute("62000000000001000000"));
            Tap();
            // A present card that was never powered gives bStatus 41, state 1 with the failure
            // bit.
            Assert.Equal("8000000000000241FE00", execute("6F01000000000200000000"));
            Task<string> powerOn = Task.Run(() => execute("62000000000003000000"));
            Dictionary<string, object> req = phone.Read("request");
            phone.Send("type", "reply", "id", req["id"], "card", "t1", "ok", false, "error", "x");
            // A reply with ok false leaves the slot unpowered and gives error FE.
            Assert.Equal("8000000000000341FE00", await powerOn);
            // Unsupported command; a slot other than 0.
            Assert.Equal("81000000000004410000", execute("99000000000004000000"));
            // The slot check comes before the message type, so GetSlotStatus on slot 1 fails with
            // bError 05 and still echoes slot 01 and seq 05.
            Assert.Equal("81000000000105410500", execute("65000000000105000000"));
        }
    }
}
