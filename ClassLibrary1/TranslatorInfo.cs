/*
 * Talks to a device on a serial port: it opens a COM port at 230400 baud, writes fixed request
 * packets and polls the receive buffer until enough bytes arrive or a time limit passes. ComPort
 * is the shared state. InitComPort or one of the search methods must open it first, and every send
 * and receive method then uses whichever port it holds. The search methods probe ports one at a
 * time with GetTranslator. They keep open the first port whose identity reply contains "LSD" and
 * close the others. The Opros_From* readers copy whatever has arrived into a new 1024-byte array,
 * return null on timeout or on any port error, and log their wait times.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
using System.Collections;


namespace ClassLibrary1
{
    public class TranslatorInfo
    {
        public SerialPort ComPort;
        /// <summary>
        /// Scan progress in percent, set by FindTranslator() for each port tried. The last port,
        /// COM200, gives 100*200/201 = 99, so the scan never reports 100 itself.
        /// </summary>
        public int progressproc = 0;
        int StepProgress = 60;
        /// <summary>
        /// Pause that GetTranslator takes after reading the identity reply.
        /// </summary>
        int IntervalConf = 50;
        /// <summary>
        /// GetTranslator sleeps twice this long after sending its request, which is 76 ms with the
        /// default.
        /// </summary>
        public int IntervalGet = 38;
        public int IntervalGetNext = 5;
        public int IntervalSet = 50;
        int CountLoop = 1;

        /// <summary>
        /// Wait time in milliseconds, stored as boxed doubles, of each call to the four Opros_From*
        /// readers. An entry is added even when the wait timed out, and nothing here clears the
        /// list.
        /// </summary>
        ArrayList CountMillisecWaiting = new ArrayList();

        /// <summary>
        /// Closes and drops any open port, then creates a new one named "COM" plus the number (5
        /// gives "COM5"), set to 8 data bits, no parity and one stop bit. Returns 0 if it opens and
        /// -1 if Open throws, for example for a missing or busy port; ComPort then holds the new,
        /// unopened port.
        /// </summary>
        public int InitComPort(int ComPortNumber)
        {
            try
            {
                if (ComPort != null)
                {
                    if (ComPort.IsOpen == true)
                    {
                        ComPort.Close();
                        ComPort = null;
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                ComPort = new SerialPort();
                ComPort.PortName = "COM" + Convert.ToString(ComPortNumber);
                ComPort.BaudRate = 230400;
                ComPort.Parity = Parity.None;
                ComPort.StopBits = StopBits.One;
                ComPort.DataBits = 8;
                // Buffer sizes must be set before Open; SerialPort rejects a ReadBufferSize change
                // on an open port.
                ComPort.ReadBufferSize = 440000;
            }
            catch (Exception)
            {
            }

            try
            {
                if (ComPort.IsOpen == false)
                {
                    ComPort.Open();
                }
            }
            catch (Exception)
            {
                return (-1);
            }
            return (0);
        }

        /// <summary>
        /// Writes the whole packet. Returns -1 if the port is null or closed or the write throws,
        /// and 0 otherwise.
        /// </summary>
        public int Opros_to(byte[] datab)
        {
            try
            {
                ComPort.Write(datab, 0, datab.Length);
            }
            catch (Exception)
            {
                return (-1);
            }

            return (0);
        }

        /// <summary>
        /// Packs values[start..finish) into one byte, keeping the low mascountbit[i] bits of
        /// values[start+i] (mascountbit is indexed from 0, not from start). Method 0 puts the first
        /// value in the high bits and pads zeros on the right; any other method puts the first
        /// value in the low bits and pads on the left. Example: values {1,2}, bits {1,3}: method 0
        /// gives "1"+"010" → "10100000" = 160, while method 1 gives "010"+"1" → "00000101" = 5.
        /// </summary>
        byte MasIntToByte(int[] values, int[] mascountbit, int method, int start_index_values, int finish_index_values)
        {
            string str = "";
            if (method == 0)
            {
                for (int i = 0; i < (finish_index_values - start_index_values); i++)
                {
                    // The byte cast keeps only the low 8 bits of each value before the width is
                    // applied.
                    string s = Convert.ToString(((byte)values[start_index_values + i]), 2).PadLeft(mascountbit[i], '0');
                    str = str + s.Substring(s.Length - mascountbit[i]);
                }
                if (str.Length < 8)
                {
                    for (int i = str.Length; i < 8; i++)
                    {
                        str = str + "0";
                    }
                }
            }
            else
            {
                for (int i = 0; i < (finish_index_values - start_index_values); i++)
                {
                    string s = Convert.ToString(((byte)values[start_index_values + i]), 2);
                    if (s.Length < mascountbit[i])
                    {
                        while (s.Length < mascountbit[i])
                        {
                            s = s.Insert(0, "0");
                        }
                    }
                    str = str.Insert(0, s.Substring(s.Length - mascountbit[i]));
                }
                if (str.Length < 8)
                {
                    for (int i = str.Length; i < 8; i++)
                    {
                        str = str.Insert(0, "0");
                    }
                }
            }
            return (byte)Convert.ToInt32(str, 2);
        }

        /// <summary>
        /// Waits until more than 13 bytes are buffered, then returns all buffered bytes at the
        /// start of a 1024-byte array with zeros after them, so the caller can't tell the reply's
        /// length. Returns null on timeout or on any port error, including a null or closed port.
        /// </summary>
        public byte[] Opros_From()
        {
            byte[] mas = new byte[1024];

            DateTime time1 = DateTime.Now;
            TimeSpan ts = TimeSpan.FromMilliseconds(16);
            bool err = false;
            try
            {
                // Two phases: polling every 1 ms, the reply must begin within 16 ms, or the call
                // fails at once with nothing received. Once a reply has begun, a tight loop
                // without sleeping allows it until 32 ms after the start to exceed 13 bytes.
                while (ComPort.BytesToRead <= 13)
                {
                    Thread.Sleep(1);
                    if (ts <= (DateTime.Now - time1))
                    {
                        if (ComPort.BytesToRead == 0)
                        {
                            err = true;
                            break;
                        }
                        int exitloop = 0;
                        while (ComPort.BytesToRead <= 13)
                        {
                            TimeSpan tss = TimeSpan.FromMilliseconds(32);
                            if (tss <= (DateTime.Now - time1))
                            {
                                err = true;
                                exitloop = 1;
                                break;
                            }
                        }
                        if (exitloop == 1)
                        {
                            break;
                        }
                    }

                }
                TimeSpan res = DateTime.Now - time1;
                CountMillisecWaiting.Add(res.TotalMilliseconds);

            }
            catch (Exception)
            {
                return (null);
            }

            if (err == true)
            {
                return (null);
            }

            try
            {
                // If more than 1024 bytes are waiting, Read throws because the count exceeds the
                // array, and null is returned.
                ComPort.Read(mas, 0, ComPort.BytesToRead);
            }
            catch (Exception)
            {
                return (null);
            }
            return (mas);
        }

        public byte[] Opros_FromStart()
        {
            byte[] mas = new byte[1024];

            DateTime time1 = DateTime.Now;
            TimeSpan ts = TimeSpan.FromMilliseconds(10000);
            bool err = false;
            try
            {
                // Same wait as Opros_From but the first limit is 10 s; a reply begun by then gets
                // 32 ms more.
                while (ComPort.BytesToRead <= 13)
                {
                    // Polls every 10 ms rather than 1 ms, since the first limit is 10000 ms.
                    Thread.Sleep(10);
                    if (ts <= (DateTime.Now - time1))
                    {
                        if (ComPort.BytesToRead == 0)
                        {
                            err = true;
                            break;
                        }
                        int exitloop = 0;
                        while (ComPort.BytesToRead <= 13)
                        {
                            // Measured from the start, so the grace phase ends at 10032 ms.
                            TimeSpan tss = ts + TimeSpan.FromMilliseconds(32);
                            if (tss <= (DateTime.Now - time1))
                            {
                                err = true;
                                exitloop = 1;
                                break;
                            }
                        }
                        if (exitloop == 1)
                        {
                            break;
                        }
                    }

                }
                TimeSpan res = DateTime.Now - time1;
                CountMillisecWaiting.Add(res.TotalMilliseconds);

            }
            catch (Exception)
            {
                return (null);
            }

            if (err == true)
            {
                return (null);
            }

            try
            {
                ComPort.Read(mas, 0, ComPort.BytesToRead);
            }
            catch (Exception)
            {
                return (null);
            }
            return (mas);
        }

        /// <summary>
        /// Waits, polling every 1 ms, until at least byte_oj bytes are buffered or timeout ms pass,
        /// with no grace phase. It then reads everything buffered, which can be more than byte_oj.
        /// GetSerialNumber uses it with 11 bytes and 5000 ms.
        /// </summary>
        public byte[] Opros_FromByteFl(int byte_oj, int timeout)
        {
            byte[] mas = new byte[1024];

            DateTime time1 = DateTime.Now;
            TimeSpan ts = TimeSpan.FromMilliseconds(timeout);
            bool err = false;
            try
            {
                while (ComPort.BytesToRead < byte_oj)
                {
                    Thread.Sleep(1);
                    if (ts <= (DateTime.Now - time1))
                    {
                        err = true;
                        break;
                    }
                }
                TimeSpan res = DateTime.Now - time1;
                CountMillisecWaiting.Add(res.TotalMilliseconds);

            }
            catch (Exception)
            {
                return (null);
            }

            if (err == true)
            {
                return (null);
            }

            try
            {
                ComPort.Read(mas, 0, ComPort.BytesToRead);
            }
            catch (Exception)
            {
                return (null);
            }
            return (mas);
        }

        /// <summary>
        /// Like Opros_FromByteFl with a fixed minimum of 6 bytes and a 10 s limit, polled every 10
        /// ms.
        /// </summary>
        public byte[] Opros_FromBigPack()
        {
            byte[] mas = new byte[1024];

            DateTime time1 = DateTime.Now;
            TimeSpan ts = TimeSpan.FromMilliseconds(10000);
            bool err = false;
            try
            {
                while (ComPort.BytesToRead < 6)
                {
                    Thread.Sleep(10);
                    if (ts <= (DateTime.Now - time1))
                    {
                        err = true;
                        break;
                    }
                }
                TimeSpan res = DateTime.Now - time1;
                CountMillisecWaiting.Add(res.TotalMilliseconds);

            }
            catch (Exception)
            {
                return (null);
            }

            if (err == true)
            {
                return (null);
            }

            try
            {
                ComPort.Read(mas, 0, ComPort.BytesToRead);
            }
            catch (Exception)
            {
                return (null);
            }
            return (mas);
        }

        /// <summary>
        /// Sends a fixed 16-byte request and, if the write succeeds, waits IntervalGet*2 ms before
        /// reading the reply. Returns the reply's first 7 characters, or null if the write fails or
        /// nothing arrives. With the defaults, a successful call takes about 76 ms, up to 50 ms of
        /// reply wait, and a 50 ms pause.
        /// </summary>
        public string GetTranslator()
        {

            int result;
            string str1 = null;
            for (int i = 0; (i < 1); i++)
            {
                byte[] datab = new byte[16];
                datab[0] = 27;
                datab[1] = 83;
                datab[2] = 0;
                datab[3] = 14;
                datab[4] = 0;
                datab[5] = 0;
                datab[6] = 1;
                datab[7] = 0;
                datab[8] = 0;
                datab[9] = 0;
                datab[10] = 0;
                datab[11] = 0;
                datab[12] = 0;
                datab[13] = 0;
                datab[14] = 27;
                datab[15] = 69;
                result = Opros_to(datab);

                if (result >= 0)
                {
                    Thread.Sleep((IntervalGet * 2));
                    str1 = Opros_GetRetrasl();
                    Thread.Sleep(IntervalConf);
                }
            }
            return (str1);
        }

        /// <summary>
        /// Sends the packet up to 5 times, each followed by a 10 ms pause and Opros_From, and stops
        /// at the first reply that repeats the packet. Returns 1 on a match and -1 after five
        /// failures. The write result is not checked, so a failed write shows up only as a missing
        /// or non-matching reply.
        /// </summary>
        public int OprosOnePacket(byte[] datar)
        {
            byte[] reply;
            int is_ok;
            is_ok = 0;

            for (int i = 0; i < 5; i++)
            {
                Opros_to(datar);
                Thread.Sleep(10);
                reply = Opros_From();
                int matched = 0;
                int is_first = 1;
                int is_match = 1;

                if (reply != null)
                {
                    // Compares the reply with the sent packet byte for byte, skipping only leading
                    // 0xFF bytes, up to the packet's length.
                    for (int pos = 0; pos < reply.Length && matched < datar.Length; pos++)
                    {
                        // Only 0xFF bytes before the first matched byte are skipped. For the
                        // packet {0x10,0x20}, the reply FF FF 10 20 matches, but 10 FF 20 does
                        // not.
                        if (!((reply[pos] == 0xFF) && (is_first == 1)))
                        {
                            if (reply[pos] != datar[matched])
                            {
                                is_match = 0;
                                break;
                            }
                            matched++;
                            is_first = 0;
                        }
                    }
                }
                else
                {
                    is_match = 0;
                }
                if (is_match == 1)
                {
                    is_ok = 1;
                    break;
                }
            }
            if (is_ok == 0)
            {
                return (-1);
            }
            return (1);
        }

        /// <summary>
        /// Waits up to 50 ms, polling every 5 ms, for at least one byte, then reads everything
        /// buffered. Returns null on timeout or a port error.
        /// </summary>
        string Opros_GetRetrasl()
        {
            byte[] mas = new byte[1024];
            DateTime time1;
            time1 = DateTime.Now;
            TimeSpan ts = TimeSpan.FromMilliseconds(50);
            bool err = false;
            try
            {
                while (ComPort.BytesToRead <= 0)
                {
                    Thread.Sleep(5);
                    if (ts <= (DateTime.Now - time1))
                    {
                        err = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                return (null);
            }

            if (err == true)
            {
                return (null);
            }



            try
            {
                ComPort.Read(mas, 0, ComPort.BytesToRead);
            }
            catch (Exception)
            {
                return (null);
            }

            // Always 7 characters, whatever arrived. Missing bytes come from the zeroed buffer as
            // '\0', and bytes above 127 decode as '?', so callers match with Contains.
            return (System.Text.Encoding.ASCII.GetString(mas, 0, 7));
        }

        /// <summary>
        /// True when the third byte equals the XOR of the first two; the array must hold at least 3
        /// bytes.
        /// </summary>
        bool CheckCrc(byte[] massbytes)
        {

            if ((massbytes[0] ^ massbytes[1]) == massbytes[2])
            {
                return (true);
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// XOR of count bytes from start; count 0 gives 0. Example: {0x01,0x02,0x04} from 0 with
        /// count 3 gives 0x07.
        /// </summary>
        public byte CalcCrc(byte[] massbytes, int start, int count)
        {
            byte result = 0;
            for (int i = start; i < (start + count); i++)
            {
                result = (byte)(result ^ massbytes[i]);
            }
            return (result);

        }

        /// <summary>
        /// Scans COM1 to COM200 in order and stops at the first port whose identity contains "LSD",
        /// leaving it open as ComPort and returning 1. Returns -1 if nothing matches, including
        /// after the fallback below, or on any exception.
        /// </summary>
        public int FindTranslator()
        {
            try
            {
                int search;
                int searched;
                string translator = null;
                search = 0;
                
                if (ComPort != null)
                {
                    ComPort.Close();
                }
                
                DateTime timestart = DateTime.Now;
                for (searched = 1; searched < 201; searched++)
                {
                    Thread.Sleep(5);
                    int result = InitComPort(searched);
                    Thread.Sleep(2);
                    progressproc = 100 * searched / 201;
                    // The scan stops after 60 s. The time is checked after the port is opened and
                    // progressproc is set, but before probing, so the port opened last is not
                    // queried.
                    if ((DateTime.Now-timestart).TotalSeconds > 60)
                    {
                        break;
                    }
                        
                    if (result >= 0)
                    {
                        
                        // InitComPort closes the port it just opened and opens a fresh one before
                        // the query.
                        result = InitComPort(searched);
                        translator = GetTranslator();
                        Thread.Sleep(15);
                        int mastranslator = 0;
                        
                        if (translator != null && translator.Contains("LSD"))
                        {
                            mastranslator = 1;
                        }
                        
                        if (mastranslator == 0)
                        {
                            ComPort.Close();
                        }
                        else
                        {
                            search = 1;
                            break;
                        }
                    }
                }
                
                if (search == 0)
                {
                    // Fallback: the first port that can be opened is probed; it counts only when
                    // its identity contains "LSD". GetTranslator returning null here throws and
                    // yields -1.
                    int port_number = GetPortNumber();
                    if (port_number >= 0)
                    {
                        InitComPort(port_number);
                        translator = GetTranslator();
                        Thread.Sleep(15);
                        int mastranslator = 0;
                        if (translator.Contains("LSD"))
                        {
                            mastranslator = 1;
                        }
                        if (mastranslator == 0)
                        {
                            ComPort.Close();
                        }
                        search = mastranslator;
                    }
                    else
                    {
                        search = 0;
                    }
                }
                if (search == 1)
                {
                    return 1;
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Probes only the given port. The result of InitComPort is ignored, so a port that fails
        /// to open yields no identity. That null throws on Contains, and the catch turns it into
        /// -1.
        /// </summary>
        public int FindTranslator(int comport_number)
        {
            try
            {
                bool trans_success = false;
                string translator = null;

                if (ComPort != null)
                {
                    ComPort.Close();
                }

                InitComPort(comport_number);
                translator = GetTranslator();
                Thread.Sleep(15);
                int mastranslator = 0;

                if (translator.Contains("LSD"))
                {
                    mastranslator = 1;
                    trans_success = true;
                }
                else
                {
                    trans_success = false;
                }
                if (mastranslator == 0)
                {
                    ComPort.Close();
                }

                if (trans_success == true)
                {
                    return 1;
                }
                else
                {
                    return -1;
                }

            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Probes only the ports the system lists, in list order, and returns 1 at the first port
        /// whose identity contains "LSD", which is left open. It returns -1 once all have failed.
        /// </summary>
        public int FindTranlator2() // Искать транслятор
        {
            try
            {
                try
                {
                    ArrayList allcomports = new ArrayList();
                    foreach (string s in SerialPort.GetPortNames())
                    {
                        try
                        {
                            SerialPort sp = new SerialPort(s);
                            // Port names without a pure number after "COM" throw and are skipped
                            // here (Mono lists /dev/ttyS0-style paths); when no name gave a
                            // number, the numbered scan COM1-COM200 below probes instead.
                            int port_number = Convert.ToInt32(s.Replace("COM", ""));
                            // The number is recorded before the trial Open, so a port that is
                            // listed but busy is still probed below.
                            allcomports.Add(port_number);
                            sp.Open();
                            if (sp.IsOpen) sp.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    if (allcomports.Count == 0)
                    {
                        return FindTranslator();
                    }
                    for (int i = 0; i < allcomports.Count; ++i)
                    {
                        bool trans_success = false;
                        string translator = null;

                        if (ComPort != null)
                        {
                            ComPort.Close();
                        }

                        int number_port = (int)allcomports[i];
                        // The result of InitComPort is ignored; a port that didn't open gives a
                        // null identity and counts as no match.
                        InitComPort(number_port);
                        translator = GetTranslator();
                        Thread.Sleep(15);
                        int mastranslator = 0;

                        if (translator != null) // Это кстати защита от вылета
                        {
                            if (translator.Contains("LSD"))
                            {
                                mastranslator = 1;
                                trans_success = true;
                            }
                            else
                            {
                                trans_success = false;
                            }
                        }
                        else
                        {
                            trans_success = false;
                        }

                        if (mastranslator == 0)
                        {
                            ComPort.Close();
                        }

                        if (trans_success == true)
                        {
                            return 1;
                        }

                    }
                }
                catch (Exception)
                {
                    return -1;
                }
                return -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns the number of the first listed port that opens and whose name is "COM" followed
        /// by digits only. A name that doesn't parse throws after the port is closed, and the next
        /// port is tried. Returns -1 if no port qualifies.
        /// </summary>
        int GetPortNumber()
        {
            foreach (string portname in SerialPort.GetPortNames())
            {

                try
                {
                    SerialPort sp = new SerialPort(portname);
                    sp.Open();
                    if (sp.IsOpen == true)
                    {
                        sp.Close();
                        string PortName = sp.PortName.Replace("COM", "");
                        int PortNumber = Convert.ToInt32(PortName);
                        return PortNumber;
                    }
                }
                catch (Exception)
                {
                    // A port that fails to open is passed over.
                    continue;
                }
            }
            return (-1);
        }

        /// <summary>
        /// Sends a fixed 7-byte request, waits up to 5 s for 11 bytes, and checks the reply's first
        /// five bytes against a fixed header. Returns {serial, hard}, or null if the write fails,
        /// the wait times out, or the header differs.
        /// </summary>
        public int[] GetSerialNumber()
        {
            int serial = 0;
            int hard = 0;
            byte[] datab = new byte[7];
            datab[0] = 0x1B;
            datab[1] = 0x53;
            datab[2] = 0x00;
            datab[3] = 0x05;
            datab[4] = 0x00;
            datab[5] = 0x00;
            datab[6] = 0x28;
            int result = Opros_to(datab);
            if (result < 0)
            {
                return (null);
            }

            byte[] datatr = Opros_FromByteFl(11, 5000);
            if (datatr == null)
            {
                return (null);
            }
            if (datatr[0] == 0x1B && datatr[1] == 0x53 && datatr[2] == 0x00 && datatr[3] == 0x00 && datatr[4] == 0x28)
            {
                byte[] data_serial = new byte[4];
                // With BitConverter on a little-endian machine, this reads bytes 5 to 7 as a
                // big-endian 24-bit number: 01 02 03 gives 0x010203 = 66051.
                data_serial[0] = datatr[7];
                data_serial[1] = datatr[6];
                data_serial[2] = datatr[5];
                serial = BitConverter.ToInt32(data_serial, 0);

                byte[] data_hard = new byte[4];
                // Bytes 5 to 8 read in order, little-endian on such a machine, overlapping the
                // serial bytes: 01 02 03 04 gives 0x04030201 = 67305985.
                data_hard[0] = datatr[5];
                data_hard[1] = datatr[6];
                data_hard[2] = datatr[7];
                data_hard[3] = datatr[8];
                hard = BitConverter.ToInt32(data_hard, 0);
            }
            else
            {
                return (null);
            }

            int[] mas = new int[2];
            mas[0] = serial;
            mas[1] = hard;
            return (mas);

        }
    }
}
