// Starts the stand-ins for the ordering backend (BackendStub) and the kitchen printer (PrinterStub).
// Usage: NotificationApp.Stubs.exe [backend-port] [printer-port] [data-file] [ticket-folder]
using System;
using System.IO;

namespace NotificationApp.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            int backendPort = args.Length > 0 ? int.Parse(args[0]) : 5080;
            int printerPort = args.Length > 1 ? int.Parse(args[1]) : 9100;
            string dataFile = args.Length > 2 ? args[2] : Path.Combine(baseDirectory, "data.json");
            string ticketFolder = args.Length > 3 ? args[3] : Path.Combine(baseDirectory, "tickets");

            using var backend = new BackendStub(backendPort, dataFile, Path.Combine(baseDirectory, "images"));
            using var printer = new PrinterStub(printerPort, ticketFolder);
            backend.Start();
            printer.Start();
            Console.WriteLine($"Backend stand-in on http://127.0.0.1:{backendPort}/api with {dataFile}");
            Console.WriteLine($"Printer stand-in on 127.0.0.1:{printerPort}, tickets in {ticketFolder}");
            Console.WriteLine("Press Ctrl+C to stop.");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
