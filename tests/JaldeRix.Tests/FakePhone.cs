using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace JaldeRix.Tests
{
    /// <summary>
    /// Plays the phone for one PhoneSession over a loopback TcpListener.
    /// </summary>
    internal sealed class FakePhone : IDisposable
    {
        public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        public readonly PhoneSession Session;
        /// <summary>
        /// The session's end of the connection.
        /// </summary>
        public readonly TcpClient Client;
        private readonly TcpClient phone;
        private readonly BinaryReader reader;

        public FakePhone(Action<CardInfo> cardChanged)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Client = new TcpClient();
            Client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            phone = listener.AcceptTcpClient();
            listener.Stop();
            reader = new BinaryReader(phone.GetStream());
            Session = new PhoneSession(Client, Log.Enqueue, cardChanged);
        }

        /// <summary>
        /// Runs the handshake with code 1234, answering hello with the given message.
        /// </summary>
        public bool Pair(params object[] reply)
        {
            Task<bool> handshake = Task.Run(() => Session.HandshakeAsClient("1234"));
            Dictionary<string, object> hello = Read("hello");
            Assert.Equal("1234", hello["token"]);
            Send(reply);
            return handshake.Result;
        }

        /// <summary>
        /// Reads frames until one of the given type, skipping others such as the heartbeat's pings.
        /// </summary>
        public Dictionary<string, object> Read(string type)
        {
            while (true)
            {
                int len = IPAddress.NetworkToHostOrder(reader.ReadInt32());
                Dictionary<string, object> m = (Dictionary<string, object>)new JavaScriptSerializer()
                    .DeserializeObject(Encoding.UTF8.GetString(reader.ReadBytes(len)));
                if ((string)m["type"] == type) return m;
            }
        }

        public void Send(params object[] pairs)
        {
            Dictionary<string, object> m = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) m[(string)pairs[i]] = pairs[i + 1];
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(m));
            byte[] frame = new byte[payload.Length + 4];
            Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(payload.Length)), frame, 4);
            Array.Copy(payload, 0, frame, 4, payload.Length);
            phone.GetStream().Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Takes the next request and replies to it with ok and the given hex data.
        /// </summary>
        public Dictionary<string, object> Answer(string data)
        {
            Dictionary<string, object> req = Read("request");
            Send("type", "reply", "id", req["id"], "card", req["card"], "ok", true, "data", data);
            return req;
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        public void Dispose()
        {
            Session.Close();
            phone.Close();
        }
    }
}
