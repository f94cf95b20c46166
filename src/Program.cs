/*
 * The start: mono JaldeRix.exe <phone-host:port> <pairing-code> [usbip-port]. Serves the virtual
 * reader over USB/IP, pairs with the phone and runs until the phone session ends.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace JaldeRix
{
    /// <summary>
    /// Only two or three arguments pass; the first must split at ':' into exactly two parts, so an
    /// address holding more colons prints usage. A bad third argument also prints usage, and
    /// without one the USB/IP port stays 3240.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string[] phone = args.Length == 2 || args.Length == 3 ? args[0].Split(':') : new string[0];
            int phonePort, port = 3240;
            if (phone.Length != 2 || !int.TryParse(phone[1], out phonePort)
                || (args.Length == 3 && !int.TryParse(args[2], out port)))
            {
                Console.WriteLine("用法: mono JaldeRix.exe <手机地址:端口> <配对码> [usbip端口]");
                return 2;
            }
            Action<string> log = Console.WriteLine;
            CcidDevice device = new CcidDevice();
            UsbIpServer server = new UsbIpServer(port, device, log);
            // The server runs before the phone is dialed, and finally stops it on every exit from
            // the try, including a refused pairing or a failed connect.
            server.Start();
            try
            {
                PhoneSession session = new PhoneSession(new TcpClient(phone[0], phonePort), log, device.OnCardChanged);
                // Until this assignment the device's Card reads null, so the slot shows no card.
                device.Session = session;
                if (!session.HandshakeAsClient(args[1])) return 1;
                log("已与手机配对: " + session.Remote);
                while (session.Alive) Thread.Sleep(200);
                return 0;
            }
            catch (SocketException ex) { log("无法连接手机: " + ex.Message); return 1; }
            finally { server.Stop(); }
        }
    }
}
