/*
 * Stand-in for the phone, a device we don't have; not the phone's app. It speaks the same framing
 * and JSON as PhoneSession, for one client on 127.0.0.1:<port>, and holds one echo card:
 *   mono Phone.exe <port> <pairing-code> <uid-hex> [hist-hex]
 * hello with the pairing code as token gets welcome and then the card message; any other token
 * gets an error and the connection closes. ping gets pong. Request op "connect" gets ok with no
 * data and op "apdu" the APDU's own bytes followed by 90 00; a request naming a token other than
 * the present card's gets ok:false. The line leave on standard input sends the card-left message,
 * and tap presents the card again under a new token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace JaldeRix.Stubs
{
    internal static class Phone
    {
        private static BinaryReader reader;
        private static NetworkStream stream;
        private static readonly object sendLock = new object();
        /// <summary>
        /// The present card's token, null while no card is held.
        /// </summary>
        private static volatile string token;
        private static int taps;

        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("用法: mono Phone.exe <端口> <配对码> <uid十六进制> [hist十六进制]");
                return 2;
            }
            string uid = args[2], hist = args.Length > 3 ? args[3] : "";
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("手机替身监听 127.0.0.1:" + args[0]);
            TcpClient client = listener.AcceptTcpClient();
            listener.Stop();
            stream = client.GetStream();
            reader = new BinaryReader(stream);
            if (PhoneSession.S(Read(), "token") != args[1])
            {
                Console.WriteLine("配对码错误，拒绝配对");
                Send("type", "error", "error", "配对码错误");
                client.Close();
                return 1;
            }
            Send("type", "welcome");
            Console.WriteLine("已配对");
            Tap(uid, hist);
            new Thread(delegate()
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim() == "tap") Tap(uid, hist);
                    else if (line.Trim() == "leave") { token = null; Send("type", "card"); Console.WriteLine("卡片已离开"); }
                }
            }) { IsBackground = true }.Start();
            Dictionary<string, object> msg;
            while ((msg = Read()) != null)
            {
                string type = PhoneSession.S(msg, "type");
                if (type == "ping") Send("type", "pong");
                else if (type == "request") Answer(msg);
            }
            Console.WriteLine("连接已结束");
            return 0;
        }

        private static void Tap(string uid, string hist)
        {
            token = "card" + (++taps);
            Send("type", "card", "card", token, "uid", uid, "hist", hist);
            Console.WriteLine("已贴卡 " + token);
        }

        private static void Answer(Dictionary<string, object> msg)
        {
            string op = PhoneSession.S(msg, "op"), card = PhoneSession.S(msg, "card");
            string error = card != token ? "卡片不在" : op != "connect" && op != "apdu" ? "未知操作" : "";
            string data = op == "apdu" && error == "" ? PhoneSession.S(msg, "apdu") + "9000" : "";
            Console.WriteLine("请求 " + op + " " + PhoneSession.S(msg, "apdu") + " -> " + (error == "" ? data : error));
            Send("type", "reply", "id", PhoneSession.S(msg, "id"), "card", card, "ok", error == "", "data", data, "error", error);
        }

        /// <summary>
        /// Reads one frame: a 4-byte big-endian length, then the JSON; null when the client is gone.
        /// </summary>
        private static Dictionary<string, object> Read()
        {
            try
            {
                byte[] prefix = reader.ReadBytes(4);
                if (prefix.Length < 4) return null;
                byte[] raw = reader.ReadBytes(IPAddress.NetworkToHostOrder(BitConverter.ToInt32(prefix, 0)));
                return new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(raw)) as Dictionary<string, object>;
            }
            catch (IOException) { return null; }
        }

        /// <summary>
        /// Sends the keys and values given in pairs as one framed JSON object.
        /// </summary>
        private static void Send(params object[] pairs)
        {
            Dictionary<string, object> m = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) m[(string)pairs[i]] = pairs[i + 1];
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(m));
            byte[] prefix = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(payload.Length));
            try { lock (sendLock) { stream.Write(prefix, 0, 4); stream.Write(payload, 0, payload.Length); } }
            catch (IOException) { }
        }
    }
}
