// Starts the exchange replacement on 127.0.0.1. Arguments: the port (else EXCHANGE_PORT, else
// 8080) and the data file (else exchange.json beside this program).
using System;
using System.IO;
using System.Threading;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("EXCHANGE_PORT") ?? "8080");
        string data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "exchange.json");
        using (var server = new ExchangeServer(data, port))
        {
            server.Start();
            Console.WriteLine("Exchange replacement on http://127.0.0.1:" + port + " (data: " + data + ")");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
