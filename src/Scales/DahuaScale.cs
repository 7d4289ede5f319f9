/*
 * Talks to a networked label scale over TCP with text commands that end in CR LF. Connect opens
 * the socket within a 5-second limit. ClearPlu, ClearReport and SendPlu each write one command
 * through SendCommand and read a single reply of up to 1024 bytes. Close releases the stream and
 * the client and can be called more than once. SendPlu builds a fixed-layout record from the PLU,
 * barcode, price in hundredths, counting flag, shelf life and encoded name.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace ScaleTool.Scales
{
    public class DahuaScale
    {
        private readonly string _ip;
        private readonly int _port;
        private TcpClient _client;
        private NetworkStream _stream;

        private const int RecvTimeoutMs = 3000;
        private const int SendTimeoutMs = 5000;

        public DahuaScale(string ip, int port)
        {
            _ip = ip; _port = port;
        }

        public void Connect(string ip, int port)
        {
            _client = new TcpClient();
            var connectResult = _client.BeginConnect(ip, port, null, null);
            // On timeout the client is closed and a TimeoutException is thrown; a later Close call
            // still works because it tolerates a closed client.
            if (!connectResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)))
            {
                try { _client.Close(); } catch { }
                throw new TimeoutException($"连接超时 {ip}:{port}");
            }
            // EndConnect rethrows a refused or failed connection.
            _client.EndConnect(connectResult);
            // These timeouts apply to later reads and writes; a reply slower than 3 seconds makes
            // SendCommand return an empty array.
            _client.SendTimeout = SendTimeoutMs;
            _client.ReceiveTimeout = RecvTimeoutMs;
            _stream = _client.GetStream();
        }

        public byte[] ClearPlu()
        {
            return SendCommand("!0IA");
        }

        public byte[] ClearReport()
        {
            return SendCommand("!0HA");
        }

        public bool SendPlu(string plu, string barcode, decimal priceYuan, string name)
        {
            return SendPlu(plu, barcode, priceYuan, name, 0, 0);
        }

        /// <summary>
        /// isCounting：0=称重商品, 1=计数商品
        /// shelfLife：保鲜天数（天）
        /// </summary>
        public bool SendPlu(string plu, string barcode, decimal priceYuan, string name, int isCounting, int shelfLife)
        {
            string pluPadded = (plu ?? "").PadLeft(4, '0');
            // Math.Round on a decimal rounds halves to even: 12.345 becomes 1234.5, which rounds
            // to 1234 and is padded to "001234".
            int priceFen = (int)Math.Round(priceYuan * 100m);
            string priceStr = priceFen.ToString().PadLeft(6, '0');
            string lifeStr = shelfLife.ToString().PadLeft(3, '0');
            // Keeps the last five barcode characters, for example "6901234567892" gives "67892";
            // shorter codes are left-padded, so "123" gives "00123".
            string lastFive = (barcode ?? "").Length >= 5
                ? (barcode ?? "").Substring((barcode ?? "").Length - 5)
                : (barcode ?? "").PadLeft(5, '0');
            string bc5 = "01" + lastFive;
            string ct2 = "01";
            string nameEnc = EncodeName(name ?? string.Empty);

            // isCounting is appended as its decimal value, so the values 0 and 1 each add exactly
            // one character.
            string fullCmd = "!0V" + pluPadded + "A" + bc5
                           + priceStr + isCounting + "000000"
                           + lifeStr + ct2
                           + "00000000000000000000000000000000000000000000000000"
                           + "B" + nameEnc
                           + "C" + "00" + "D" + "00" + "E";
            byte[] resp = SendCommand(fullCmd);
            // Any reply bytes count as success; the reply content is not checked.
            return resp != null && resp.Length > 0;
        }

        public void Close()
        {
            try { _stream?.Close(); } catch { }
            try { _client?.Close(); } catch { }
            _stream = null;
            _client = null;
        }

        private byte[] SendCommand(string cmdStr)
        {
            if (_stream == null) throw new InvalidOperationException("未连接");
            byte[] asciiBody = Encoding.GetEncoding("GBK").GetBytes(cmdStr);
            byte[] packet = new byte[asciiBody.Length + END.Length];
            Buffer.BlockCopy(asciiBody, 0, packet, 0, asciiBody.Length);
            Buffer.BlockCopy(END, 0, packet, asciiBody.Length, END.Length);
            _stream.Write(packet, 0, packet.Length);
            _stream.Flush();
            try
            {
                byte[] buf = new byte[1024];
                // A single Read returns only what has arrived so far; a read error or timeout
                // gives an empty array, which SendPlu treats as failure.
                int n = _stream.Read(buf, 0, buf.Length);
                if (n <= 0) return new byte[0];
                byte[] trimmed = new byte[n];
                Buffer.BlockCopy(buf, 0, trimmed, 0, n);
                return trimmed;
            }
            catch { return new byte[0]; }
        }

        /// <summary>把半角 ASCII 字符转成全角。</summary>
        private static string ToSbc(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (var ch in text)
            {
                int code = ch;
                // A space becomes U+3000, and ASCII 33 to 126 shifts by 65248 into full-width
                // forms, for example 'A' (65) becomes 'Ａ' (65313).
                if (code == 32)
                    sb.Append('\u3000');
                else if (code >= 33 && code <= 126)
                    sb.Append((char)(code + 65248));
                else
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>去掉控制字符（&lt; 0x20），防止破坏秤通讯协议格式。</summary>
        private static string StripControlChars(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                if (ch >= 0x20) sb.Append(ch);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// 大华秤名称编码：全角转换 → GBK 字节 → 每字节 abs(byte-160) 取两位十进制。
        /// </summary>
        private static string EncodeName(string name)
        {
            name = StripControlChars(name);
            name = ToSbc(name);
            byte[] gbk = Encoding.GetEncoding("GBK").GetBytes(name);
            var sb = new StringBuilder(gbk.Length * 2);
            foreach (var b in gbk)
            {
                // For example, full-width 'Ａ' is GBK bytes A3 C1, giving 163-160=3 and 193-160=33,
                // so "0333".
                int v = Math.Abs(b - 160);
                sb.Append(v.ToString("D2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// CR LF terminator appended to every command packet.
        /// </summary>
        private static readonly byte[] END = { 0x0D, 0x0A };
    }
}
