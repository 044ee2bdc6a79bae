// The replacement web API's start: dotnet run --project stubs/PelnelioApi -- PORT [DATA_FILE]
using System;
using Microsoft.Extensions.Hosting;

namespace PelnelioApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var (app, _, address) = Server.Start(port, args.Length > 1 ? args[1] : null);
            Console.WriteLine($"Pelnelio API stand-in listening on {address}");
            app.WaitForShutdown();
        }
    }
}
