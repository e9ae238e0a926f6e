// Stand-in for the maker's flash server (work.php, work2.php, work3.php at flashserver.example).
// It listens on 127.0.0.1 and takes the form's requests through http_proxy, in proxy form
// (GET http://flashserver.example/work.php?... HTTP/1.1). Firmware comes from the Intel HEX files
// firmware/<device type>-<board>.hex beside it. It knows no programmer when it starts, so it
// answers unpaid: not activated, no firmware, no serial numbers. Only a test's own call of Grant
// gives a programmer its stocks. Usage: FlashServer.exe <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FlashServer
{
    public class Server
    {
        class Account
        {
            public int FirmwareStock;
            public int SerialStock;
            public int FirmwareServed;
        }

        readonly Dictionary<int, Account> accounts = new Dictionary<int, Account>();
        readonly string firmwareFolder;
        readonly TcpListener listener;
        int nextWeaponSerial = 0x100001;
        int nextOtherSerial = 0x700001;

        public Server(int port, string firmwareFolder)
        {
            this.firmwareFolder = firmwareFolder;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        static void Main(string[] args)
        {
            Server server = new Server(Convert.ToInt32(args[0]), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firmware"));
            server.Start();
            Thread.Sleep(Timeout.Infinite);
        }

        // The programmer's activation and stocks: for tests only.
        public void Grant(int programmerSerial, int firmwareStock, int serialStock)
        {
            lock (accounts)
            {
                accounts[programmerSerial] = new Account { FirmwareStock = firmwareStock, SerialStock = serialStock };
            }
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Serve(listener.AcceptTcpClient());
                    }
                }
                catch (SocketException)
                {
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string requestLine = reader.ReadLine();
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                string body;
                lock (accounts)
                {
                    body = Answer(new Uri(requestLine.Split(' ')[1], UriKind.Absolute));
                }
                Console.Error.WriteLine("{0} -> {1}", requestLine, body.Length > 60 ? body.Substring(0, 60) + "..." : body);
                byte[] content = Encoding.UTF8.GetBytes(body);
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(content, 0, content.Length);
            }
        }

        string Answer(Uri url)
        {
            Dictionary<string, string> query = new Dictionary<string, string>();
            foreach (string pair in url.Query.TrimStart('?').Split('&'))
            {
                string[] parts = pair.Split('=');
                query[parts[0]] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            }
            Account account;
            switch (url.AbsolutePath)
            {
                case "/work.php":
                    accounts.TryGetValue(Convert.ToInt32(query["snp"]), out account);
                    if (query.ContainsKey("iga"))
                    {
                        return account != null && account.FirmwareStock > 0 ? "+++1+++" : "+++0+++";
                    }
                    if (account == null || account.FirmwareStock <= 0)
                    {
                        return "error-deactivation";
                    }
                    string file = Path.Combine(firmwareFolder, query["td"] + "-" + query["tpl"] + ".hex");
                    if (!File.Exists(file))
                    {
                        return "error-no-firmware";
                    }
                    List<string> records = Records(File.ReadAllLines(file));
                    account.FirmwareStock--;
                    account.FirmwareServed++;
                    return records.Count + "+++" + string.Join("<br>", records) + "+++";
                case "/work2.php":
                    accounts.TryGetValue(Convert.ToInt32(query["s"]), out account);
                    if (account == null)
                    {
                        return "error-0";
                    }
                    if (query["op"] == "2")
                    {
                        account.SerialStock--;
                        return account.SerialStock.ToString();
                    }
                    if (account.SerialStock <= 0)
                    {
                        return "error-1";
                    }
                    return (query["t"] == "0" ? nextWeaponSerial++ : nextOtherSerial++).ToString();
                case "/work3.php":
                    accounts.TryGetValue(Convert.ToInt32(query["s"]), out account);
                    if (account == null)
                    {
                        return "error-deactivation";
                    }
                    // In the order the form reads them: firmware stock, serial stock, firmware.
                    return account.FirmwareStock + "|" + account.SerialStock + "|" + account.FirmwareServed;
            }
            return "error-unknown";
        }

        // Intel HEX to 12-byte records: a 4-byte big-endian address, then the 8 bytes from it
        // (FF where the file has none), for every 8-byte block that holds data, in address order.
        static List<string> Records(string[] lines)
        {
            SortedDictionary<long, byte[]> blocks = new SortedDictionary<long, byte[]>();
            long upper = 0;
            foreach (string line in lines)
            {
                if (!line.StartsWith(":"))
                {
                    continue;
                }
                int count = Convert.ToInt32(line.Substring(1, 2), 16);
                long address = Convert.ToInt32(line.Substring(3, 4), 16);
                int type = Convert.ToInt32(line.Substring(7, 2), 16);
                if (type == 4)
                {
                    upper = (long)Convert.ToInt32(line.Substring(9, 4), 16) << 16;
                }
                if (type != 0)
                {
                    continue;
                }
                for (int i = 0; i < count; i++)
                {
                    long at = upper + address + i;
                    byte[] block;
                    if (!blocks.TryGetValue(at & ~7L, out block))
                    {
                        block = new byte[8];
                        for (int j = 0; j < 8; j++)
                        {
                            block[j] = 0xFF;
                        }
                        blocks[at & ~7L] = block;
                    }
                    block[at & 7] = Convert.ToByte(line.Substring(9 + 2 * i, 2), 16);
                }
            }
            List<string> records = new List<string>();
            foreach (KeyValuePair<long, byte[]> block in blocks)
            {
                records.Add(block.Key.ToString("X8") + BitConverter.ToString(block.Value).Replace("-", ""));
            }
            return records;
        }
    }
}
