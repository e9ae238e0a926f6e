// Stand-in for the maker's programmer ("LSD") with a device on it: the far end of the serial line.
// socat runs it at the other end of a pseudo-terminal whose near end is linked as COM<n>; it reads
// the requests on its standard input and writes the replies on its standard output, raw bytes.
// Usage: Programmer.exe <programmer serial> <device serial> <hardware byte> <image file>
// A device serial of 16777215 (FFFFFF) is a device with no serial yet. Command 14 writes the image
// (the records of all data packets since 03, in order) to the image file. One line a request on
// standard error.
using System;
using System.IO;

namespace Programmer
{
    class Program
    {
        static Stream input;
        static Stream output;

        static int Main(string[] args)
        {
            int programmerSerial = Convert.ToInt32(args[0]);
            int deviceSerial = Convert.ToInt32(args[1]);
            byte hardware = Convert.ToByte(args[2]);
            string imageFile = args[3];
            input = Console.OpenStandardInput();
            output = Console.OpenStandardOutput();
            MemoryStream image = null;
            int lastSequence = -1;

            while (true)
            {
                byte[] request = ReadRequest();
                if (request == null)
                {
                    return 0;
                }
                byte command = request[6];
                Console.Error.WriteLine("request {0:X2}, {1} bytes", command, request.Length);
                switch (command)
                {
                    case 0x01:
                        Reply(System.Text.Encoding.ASCII.GetBytes("LSD-PRG v1.0"));
                        break;
                    case 0x08:
                        Reply(new byte[] { 0x1B, 0x53, 0x00, 0x00, 0x08, (byte)programmerSerial, (byte)(programmerSerial >> 8), (byte)(programmerSerial >> 16), 0x1B, 0x45 });
                        break;
                    case 0x28:
                        Reply(new byte[] { 0x1B, 0x53, 0x00, 0x00, 0x28, (byte)(deviceSerial >> 16), (byte)(deviceSerial >> 8), (byte)deviceSerial, hardware, 0x1B, 0x45 });
                        break;
                    case 0x0A:
                        deviceSerial = (request[7] << 16) | (request[8] << 8) | request[9];
                        Reply(new byte[] { 0x1B, 0x53, 0x00, 0x00, 0x0A, request[7], request[8], request[9], 0x1B, 0x45 });
                        break;
                    case 0x03:
                    case 0x14:
                    case 0x15:
                        if (command == 0x14 && image != null)
                        {
                            File.WriteAllBytes(imageFile, image.ToArray());
                        }
                        image = command == 0x03 ? new MemoryStream() : null;
                        lastSequence = -1;
                        byte[] echo = new byte[request.Length - 2];
                        echo[0] = request[0];
                        echo[1] = request[1];
                        Array.Copy(request, 4, echo, 2, request.Length - 4);
                        Reply(echo);
                        break;
                    case 0x04:
                    case 0x05:
                        byte xor = 0;
                        for (int i = 2; i < request.Length - 1; i++)
                        {
                            xor ^= request[i];
                        }
                        if (xor != request[request.Length - 1])
                        {
                            Console.Error.WriteLine("bad XOR, refused");
                            Reply(new byte[] { 0x15, 0x15, 0x15, 0x15, 0x15, 0x15 });
                            break;
                        }
                        if (image == null)
                        {
                            image = new MemoryStream();
                        }
                        if (request[7] != lastSequence)
                        {
                            image.Write(request, 8, request.Length - 9);
                            lastSequence = request[7];
                        }
                        Reply(new byte[] { 0x1B, 0x53, 0x00, 0x00, command, request[7], 0x1B, 0x45 });
                        break;
                }
            }
        }

        // Frames a request by its length bytes: 1B 53, then the count of the bytes after byte 1
        // less 2, big-endian. Bytes before a 1B 53 are skipped.
        static byte[] ReadRequest()
        {
            int previous = -1;
            int current;
            while ((current = input.ReadByte()) >= 0)
            {
                if (previous == 0x1B && current == 0x53)
                {
                    int high = input.ReadByte();
                    int low = input.ReadByte();
                    if (low < 0)
                    {
                        return null;
                    }
                    byte[] request = new byte[((high << 8) | low) + 2];
                    request[0] = 0x1B;
                    request[1] = 0x53;
                    request[2] = (byte)high;
                    request[3] = (byte)low;
                    for (int read = 4; read < request.Length; )
                    {
                        int count = input.Read(request, read, request.Length - read);
                        if (count <= 0)
                        {
                            return null;
                        }
                        read += count;
                    }
                    return request;
                }
                previous = current;
            }
            return null;
        }

        static void Reply(byte[] reply)
        {
            output.Write(reply, 0, reply.Length);
            output.Flush();
        }
    }
}
