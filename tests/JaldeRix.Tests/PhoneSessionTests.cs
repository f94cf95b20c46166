/*
 * Tests PhoneSession through FakePhone, which plays the phone over loopback: pairing, card
 * messages, matching requests to replies, ping and session end. Each test builds its own FakePhone
 * and hands it changes.Add as the cardChanged handler, so NextChange sees, in order, each card or
 * null the session reports. The using blocks dispose the FakePhone, which closes the session and
 * the phone's socket. A test that sends a message and then checks the session waits first through
 * NextChange, Read or WaitFor, because the session acts on the message only after Send returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace JaldeRix.Tests
{
    public class PhoneSessionTests
    {
        /// <summary>
        /// Collects every CardInfo or null passed to cardChanged, which the test thread can then
        /// wait on.
        /// </summary>
        private readonly BlockingCollection<CardInfo> changes = new BlockingCollection<CardInfo>();

        private CardInfo NextChange()
        {
            CardInfo card;
            // Waits at most 5 seconds, so a change that never comes fails the test instead of
            // hanging it.
            Assert.True(changes.TryTake(out card, 5000));
            return card;
        }

        [Fact]
        public void PairingAccepted()
        {
            using (FakePhone phone = new FakePhone(changes.Add))
            {
                Assert.True(phone.Pair("type", "welcome"));
                Assert.True(phone.Session.Alive);
            }
        }

        [Fact]
        public void PairingRefused()
        {
            using (FakePhone phone = new FakePhone(changes.Add))
            {
                Assert.False(phone.Pair("type", "error", "error", "配对码错误"));
                Assert.Contains("手机拒绝配对：配对码错误", phone.Log);
            }
        }

        [Fact]
        public void CardArrivesAndLeaves()
        {
            using (FakePhone phone = new FakePhone(changes.Add))
            {
                phone.Pair("type", "welcome");
                // Mixed-case hex is accepted: "04a1B2" decodes to 04 A1 B2 and "8073" to 80 73.
                phone.Send("type", "card", "card", "t1", "uid", "04a1B2", "hist", "8073");
                CardInfo card = NextChange();
                Assert.Equal("t1", card.Token);
                Assert.Equal(new byte[] { 0x04, 0xA1, 0xB2 }, card.Uid);
                Assert.Equal(new byte[] { 0x80, 0x73 }, card.Hist);
                // The session's Card must be the very object it handed to the handler.
                Assert.Same(card, phone.Session.Card);
                phone.Send("type", "card");
                Assert.Null(NextChange());
                Assert.Null(phone.Session.Card);
            }
        }

        [Fact]
        public void BadHexIsLoggedAndSessionGoesOn()
        {
            using (FakePhone phone = new FakePhone(changes.Add))
            {
                phone.Pair("type", "welcome");
                // "0G" holds a non-hex digit, so parsing throws and this message reports no
                // change; the next change taken must therefore be t2's.
                phone.Send("type", "card", "card", "t1", "uid", "0G");
                phone.Send("type", "card", "card", "t2", "uid", "04");
                Assert.Equal("t2", NextChange().Token);
                Assert.Contains(phone.Log, l => l.StartsWith("手机卡片信息无效"));
                Assert.True(phone.Session.Alive);
            }
        }

        [Fact]
        public void HexRejectsOddLengthBadDigitAndTooManyBytes()
        {
            // An empty string gives an empty array even with a limit of 0. "123" has odd length,
            // "1x" a bad digit, and "0102" is two bytes against a limit of one.
            Assert.Empty(CardInfo.Hex("", 0));
            Assert.Throws<FormatException>(() => CardInfo.Hex("123", 15));
            Assert.Throws<FormatException>(() => CardInfo.Hex("1x", 15));
            Assert.Throws<FormatException>(() => CardInfo.Hex("0102", 1));
        }

        [Fact]
        public async Task RequestReturnsDataForItsOwnIdAndNullWhenNotOk()
        {
            using (FakePhone phone = new FakePhone(changes.Add))
            {
                phone.Pair("type", "welcome");
                phone.Send("type", "card", "card", "t1", "uid", "04");
                CardInfo card = NextChange();
                // Request waits for its reply, so it runs on another task while the test plays the
                // phone; the APDU goes out as upper-case hex "00B0".
                Task<byte[]> apdu = Task.Run(() => phone.Session.Request("apdu", card, new byte[] { 0x00, 0xB0 }));
                Dictionary<string, object> req = phone.Read("request");
                Assert.Equal("apdu", req["op"]);
                Assert.Equal("t1", req["card"]);
                Assert.Equal("00B0", req["apdu"]);
                long id = Convert.ToInt64(req["id"]);
                // A reply carrying id + 1 arrives first and must be ignored; only the matching id
                // completes the request, giving 90 00 rather than 6A 82.
                phone.Send("type", "reply", "id", id + 1, "card", "t1", "ok", true, "data", "6A82");
                phone.Send("type", "reply", "id", id, "card", "t1", "ok", true, "data", "9000");
                Assert.Equal(new byte[] { 0x90, 0x00 }, await apdu);

                Task<byte[]> refused = Task.Run(() => phone.Session.Request("connect", card, null));
                req = phone.Read("request");
                phone.Send("type", "reply", "id", req["id"], "card", "t1", "ok", false, "error", "卡片不在");
                Assert.Null(await refused);
                Assert.Contains("手机返回失败: 卡片不在", phone.Log);
            }
        }

        [Fact]
        public void PingIsAnsweredWithPong()
        {
            using (FakePhone phone = new FakePhone(changes.Add))
            {
                phone.Pair("type", "welcome");
                phone.Send("type", "ping");
                phone.Read("pong");
            }
        }

        [Fact]
        public void FailedPongEndsSession()
        {
            using (FakePhone phone = new FakePhone(changes.Add))
            {
                phone.Pair("type", "welcome");
                // Shutting down the session's sending side makes its pong write fail, and that
                // failure must end the session, which then reports null.
                phone.Client.Client.Shutdown(SocketShutdown.Send);
                phone.Send("type", "ping");
                Assert.Null(NextChange());
                Assert.False(phone.Session.Alive);
            }
        }

        [Fact]
        public void SessionEndClearsCard()
        {
            using (FakePhone phone = new FakePhone(changes.Add))
            {
                phone.Pair("type", "welcome");
                phone.Send("type", "card", "card", "t1", "uid", "04");
                Assert.NotNull(NextChange());
                // Closing the phone's end must clear the card, reported as null, and end the
                // session; WaitFor polls because Alive may drop later.
                phone.Dispose();
                Assert.Null(NextChange());
                Assert.Null(phone.Session.Card);
                FakePhone.WaitFor(() => !phone.Session.Alive);
            }
        }
    }
}
