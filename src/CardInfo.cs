/*
 * The card that the phone currently holds, as its card message describes it: the phone's token
 * for the card, which requests send as "card" and replies echo, the UID, and the historical bytes
 * that the CCID device puts into the ATR.
 */
using System;
using System.Collections.Generic;

namespace JaldeRix
{
    internal sealed class CardInfo
    {
        public string Token { get; private set; }
        public byte[] Uid { get; private set; }
        public byte[] Hist { get; private set; }

        /// <summary>
        /// Reads {"type":"card","card":"&lt;token&gt;","uid":"&lt;hex&gt;","hist":"&lt;hex&gt;"}; a
        /// message without a token means the card left and gives null. Bad hex throws.
        /// </summary>
        public static CardInfo Parse(Dictionary<string, object> msg)
        {
            string token = PhoneSession.S(msg, "card");
            if (token == "") return null;
            CardInfo card = new CardInfo();
            card.Token = token;
            card.Uid = Hex(PhoneSession.S(msg, "uid"), 65535);
            card.Hist = Hex(PhoneSession.S(msg, "hist"), 15);
            return card;
        }

        /// <summary>
        /// Two hex digits per byte, either case; e.g. "0aFF" gives {0x0A, 0xFF} and "" an empty
        /// array. An odd length, a non-hex digit or more than maxBytes bytes throws.
        /// </summary>
        public static byte[] Hex(string hex, int maxBytes)
        {
            if (hex.Length % 2 != 0) throw new FormatException("十六进制长度为奇数");
            if (hex.Length / 2 > maxBytes) throw new FormatException("十六进制数据过长");
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = (byte)((Digit(hex[2 * i]) << 4) | Digit(hex[2 * i + 1]));
            return b;
        }

        private static int Digit(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            throw new FormatException("无效的十六进制字符: " + c);
        }
    }
}
