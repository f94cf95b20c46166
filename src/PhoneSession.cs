/*
 * Runs one client-side session with the phone over TCP, where every message is a JSON object
 * framed by a 4-byte big-endian length. HandshakeAsClient must succeed first; it starts a read
 * thread that dispatches incoming messages and a heartbeat thread that pings and watches for
 * pongs. Request sends a numbered APDU request and blocks until the read thread hands it the
 * matching reply through a Pending entry keyed by id. Card presence updates are stored in Card and
 * passed to cardChanged, which also receives null when the session ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace JaldeRix
{
    internal sealed class PhoneSession
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly object sendLock = new object();
        private readonly Action<string> log;
        private readonly Action<CardInfo> cardChanged;
        private readonly ConcurrentDictionary<long, Pending> pending = new ConcurrentDictionary<long, Pending>();
        private long nextId;
        private volatile bool alive = true;
        private Thread readThread;
        /// <summary>
        /// Tick of the last pong, seeded at construction and again on handshake; the heartbeat
        /// compares against it by int subtraction, which stays correct when TickCount wraps.
        /// </summary>
        private volatile int lastPong = Environment.TickCount;

        public CardInfo Card { get; private set; }
        public string Remote { get; private set; }
        public bool Alive { get { return alive; } }

        public PhoneSession(TcpClient c, Action<string> log, Action<CardInfo> cardChanged)
        {
            client = c;
            stream = c.GetStream();
            stream.ReadTimeout = 15000;
            this.log = log;
            this.cardChanged = cardChanged;
            Remote = c.Client.RemoteEndPoint == null ? "" : c.Client.RemoteEndPoint.ToString();
        }

        /// <summary>
        /// Sends hello with the given code as token and waits for one reply; only a reply of type
        /// welcome counts as success, and only then do the read and heartbeat threads start.
        /// </summary>
        public bool HandshakeAsClient(string code)
        {
            Dictionary<string, object> hello = new Dictionary<string, object>();
            hello["type"] = "hello"; hello["v"] = 1; hello["token"] = code; hello["device"] = "Windows";
            WriteJson(hello);
            Dictionary<string, object> resp = null;
            try
            {
                stream.ReadTimeout = 8000;
                resp = ReadJson();
            }
            catch (Exception ex) { log("手机未响应配对：" + ex.Message); }
            finally { try { stream.ReadTimeout = Timeout.Infinite; } catch { } }
            if (resp == null) return false;
            string type = S(resp, "type");
            if (type != "welcome") { log("手机拒绝配对：" + S(resp, "error")); return false; }
            // Reset here so time spent pairing does not count toward the 15-second pong timeout.
            lastPong = Environment.TickCount;
            readThread = new Thread(ReadLoop) { IsBackground = true };
            readThread.Start();
            StartHeartbeat();
            return true;
        }

        /// <summary>
        /// Pings about every 4 seconds (40 sleeps of 100 ms, cut short once the session dies) and
        /// stops when no pong has come for over 15 seconds or a write fails; either way Close ends
        /// the session.
        /// </summary>
        private void StartHeartbeat()
        {
            new Thread(delegate()
            {
                while (alive)
                {
                    try
                    {
                        Dictionary<string, object> ping = new Dictionary<string, object>();
                        ping["type"] = "ping"; WriteJson(ping);
                    }
                    catch { break; }
                    if (Environment.TickCount - lastPong > 15000)
                    {
                        log("手机心跳超时");
                        break;
                    }
                    for (int i = 0; i < 40 && alive; i++) Thread.Sleep(100);
                }
                Close();
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Only this thread reads the stream after the handshake, which keeps framing in step;
        /// unknown message types are ignored.
        /// </summary>
        private void ReadLoop()
        {
            while (alive)
            {
                Dictionary<string, object> msg;
                try { msg = ReadJson(); }
                catch (Exception ex) { log("手机连接结束: " + ex.Message); break; }
                if (msg == null) break;
                string type = S(msg, "type");
                if (type == "ping")
                {
                    Dictionary<string, object> pong = new Dictionary<string, object>();
                    pong["type"] = "pong";
                    try { WriteJson(pong); }
                    catch (Exception ex) { log("手机连接结束: " + ex.Message); break; }
                }
                else if (type == "pong")
                {
                    lastPong = Environment.TickCount;
                }
                else if (type == "error")
                {
                    log("手机提示：" + S(msg, "error"));
                }
                else if (type == "card")
                {
                    try
                    {
                        // A null result is treated as the card leaving; a throw is logged and the
                        // session continues.
                        CardInfo card = CardInfo.Parse(msg);
                        Card = card;
                        cardChanged(card);
                        if (card == null) log("手机：卡片已离开");
                        else log("手机：已贴卡 UID=" + Hex(card.Uid));
                    }
                    catch (Exception ex) { log("手机卡片信息无效: " + ex.Message); }
                }
                else if (type == "reply")
                {
                    long id = L(msg, "id");
                    Pending p;
                    // A reply whose id has no waiting entry, as after a timeout, is dropped.
                    if (pending.TryRemove(id, out p)) { p.Reply = msg; p.Done.Set(); }
                }
            }
            // Runs however the loop ends, so listeners always see the card cleared.
            alive = false;
            Card = null;
            cardChanged(null);
            try { client.Close(); } catch { }
        }

        /// <summary>
        /// Returns the reply data as bytes, or null when the session is down, the wait exceeds 12
        /// seconds, the reply names another card or reports failure, or sending or decoding throws.
        /// </summary>
        public byte[] Request(string op, CardInfo card, byte[] apdu)
        {
            if (!alive) return null;
            // Ids start at 1, so a reply missing its id (read as 0 by L) matches nothing.
            long id = Interlocked.Increment(ref nextId);
            Pending p = new Pending();
            // Registered before sending so a reply that arrives quickly still finds its entry.
            pending[id] = p;
            Dictionary<string, object> req = new Dictionary<string, object>();
            req["type"] = "request"; req["id"] = id; req["op"] = op; req["card"] = card.Token;
            req["apdu"] = apdu == null ? "" : Hex(apdu);
            try
            {
                WriteJson(req);
                if (!p.Done.Wait(12000)) { log("手机响应超时"); return null; }
                if (p.Reply == null) return null;
                if (S(p.Reply, "card") != card.Token || S(p.Reply, "type") != "reply") return null;
                object ok;
                // ok counts only as a JSON boolean true; a string or number is treated as failure.
                bool success = p.Reply.TryGetValue("ok", out ok) && ok is bool && (bool)ok;
                if (!success) { log("手机返回失败: " + S(p.Reply, "error")); return null; }
                return CardInfo.Hex(S(p.Reply, "data"), 65535);
            }
            catch (Exception ex) { log("发送手机命令失败: " + ex.Message); return null; }
            finally { Pending removed; pending.TryRemove(id, out removed); }
        }

        public void Close()
        {
            alive = false;
            try { client.Close(); } catch { }
        }

        /// <summary>
        /// Reads a 4-byte big-endian length, then that many UTF-8 bytes; lengths below 2 or above
        /// 196608 throw. A frame that is not a JSON object yields null, which ends the read loop or
        /// fails the handshake.
        /// </summary>
        private Dictionary<string, object> ReadJson()
        {
            byte[] prefix = new byte[4];
            ReadExact(prefix, 4);
            int len = (prefix[0] << 24) | (prefix[1] << 16) | (prefix[2] << 8) | prefix[3];
            if (len < 2 || len > 192 * 1024) throw new IOException("手机消息长度无效");
            byte[] raw = new byte[len];
            ReadExact(raw, len);
            JavaScriptSerializer json = new JavaScriptSerializer();
            json.MaxJsonLength = 192 * 1024;
            object obj = json.DeserializeObject(Encoding.UTF8.GetString(raw));
            return obj as Dictionary<string, object>;
        }

        /// <summary>
        /// Frames the same way; e.g. a 300-byte payload gets prefix 00 00 01 2C. The lock keeps one
        /// message's prefix and payload together when the read, heartbeat and request threads write
        /// at once.
        /// </summary>
        private void WriteJson(Dictionary<string, object> m)
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            json.MaxJsonLength = 192 * 1024;
            byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(m));
            byte[] prefix = new byte[4];
            prefix[0] = (byte)(payload.Length >> 24);
            prefix[1] = (byte)(payload.Length >> 16);
            prefix[2] = (byte)(payload.Length >> 8);
            prefix[3] = (byte)payload.Length;
            lock (sendLock) { stream.Write(prefix, 0, 4); stream.Write(payload, 0, payload.Length); stream.Flush(); }
        }

        private void ReadExact(byte[] b, int n)
        {
            int got = 0;
            while (got < n)
            {
                int r = stream.Read(b, got, n - got);
                if (r <= 0) throw new IOException("手机连接已断开");
                got += r;
            }
        }

        /// <summary>
        /// Missing or null keys read as an empty string; L likewise returns 0 for a missing or
        /// non-numeric value.
        /// </summary>
        internal static string S(Dictionary<string, object> o, string k)
        {
            object v;
            return o != null && o.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
        }
        private static int I(Dictionary<string, object> o, string k)
        {
            object v;
            if (o != null && o.TryGetValue(k, out v) && v != null) { try { return Convert.ToInt32(v); } catch { } }
            return 0;
        }
        private static long L(Dictionary<string, object> o, string k)
        {
            object v;
            if (o != null && o.TryGetValue(k, out v) && v != null) { try { return Convert.ToInt64(v); } catch { } }
            return 0;
        }
        /// <summary>
        /// Two upper-case hex digits per byte; e.g. {0x0A, 0xFF} gives 0AFF, and null gives an
        /// empty string.
        /// </summary>
        public static string Hex(byte[] b)
        {
            if (b == null) return "";
            StringBuilder sb = new StringBuilder(b.Length * 2);
            for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// One outstanding request: the read thread stores Reply, then sets Done to wake Request.
        /// </summary>
        private sealed class Pending
        {
            public Dictionary<string, object> Reply;
            public ManualResetEventSlim Done = new ManualResetEventSlim(false);
        }
    }
}
