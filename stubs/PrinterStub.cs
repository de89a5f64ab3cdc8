// Stand-in for the restaurant's network thermal printer: a TcpListener on loopback that writes the
// bytes of each connection to a ticket file and prints the ticket's text on one line.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NotificationApp.Stubs
{
    public class PrinterStub : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string ticketFolder;
        private int ticketCount;

        public PrinterStub(int port, string ticketFolder)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.ticketFolder = ticketFolder;
        }

        public void Start()
        {
            Directory.CreateDirectory(ticketFolder);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }

                using (client)
                using (var received = new MemoryStream())
                {
                    client.GetStream().CopyTo(received);
                    var bytes = received.ToArray();
                    var file = Path.Combine(ticketFolder, $"ticket-{DateTime.Now:yyyyMMdd-HHmmss}-{++ticketCount}.bin");
                    File.WriteAllBytes(file, bytes);
                    Console.WriteLine($"Printer: {Path.GetFileName(file)} ({bytes.Length} bytes): {ReadableText(bytes)}");
                }
            }
        }

        /// <summary>
        /// The ticket's text with the ESC/POS commands left out: ESC or GS, the command byte and,
        /// for every command but ESC @, one parameter byte. Lines are joined with " | ".
        /// </summary>
        public static string ReadableText(byte[] bytes)
        {
            var text = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] == 0x1B || bytes[i] == 0x1D)
                    i += bytes[i] == 0x1B && i + 1 < bytes.Length && bytes[i + 1] == (byte)'@' ? 1 : 2;
                else if (bytes[i] == '\n')
                    text.Append(" | ");
                else if (bytes[i] >= 0x20 && bytes[i] < 0x7F)
                    text.Append((char)bytes[i]);
            }
            return text.ToString();
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
