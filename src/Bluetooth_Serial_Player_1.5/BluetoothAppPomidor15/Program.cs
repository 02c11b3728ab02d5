/*
 * Relays lines between a serial port and the console, printing each Connection event. Lines from
 * standard input are sent with sendMessage. The main thread waits on one event, set by a closed
 * link or by the end of input, then disconnects.
 */
using System;
using System.Threading;

namespace BluetoothAppPomidor15
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: BluetoothAppPomidor15 PORT [BAUDRATE] [TIMEOUT_MS]");
                return;
            }
            // int.Parse throws FormatException on a non-numeric argument; "PORT 115200" gives baud
            // 115200 and timeout 0.
            int baudRate = args.Length > 1 ? int.Parse(args[1]) : 9600;
            int timeout = args.Length > 2 ? int.Parse(args[2]) : 0;

            var done = new ManualResetEventSlim();
            var connection = new Connection();
            connection.connectionEstablished += (s, e) => Console.WriteLine("connected to " + args[0]);
            connection.dataReceived += (s, line) => Console.WriteLine("received: " + line);
            connection.dataSent += (s, line) => Console.WriteLine("sent: " + line);
            connection.connectionClosed += (s, e) =>
            {
                Console.WriteLine("disconnected");
                done.Set();
            };
            connection.Connect(baudRate, args[0], timeout);

            //standard input is read on its own thread, so a closed link ends the program too
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    connection.sendMessage(line);
                // End of input ends the program even while the link is still open.
                done.Set();
            }) { IsBackground = true }.Start();

            done.Wait();
            connection.Disconnect();
        }
    }
}
