// Part of the phone stand-in: the launcher. It is compiled into the app's head as its Main: it
// boots the phone with the app's launcher activity and runs the console screen on standard
// input and output. The phone's data folder comes from PHONE_DATA_DIR (default ./phone-data).
using System;
using System.Reflection;

namespace AndroidStandIn
{
    public static class Launcher
    {
        public static void Main(string[] args)
        {
            var dataFolder = Environment.GetEnvironmentVariable("PHONE_DATA_DIR") ?? "phone-data";
            var phone = Phone.Boot(Assembly.GetExecutingAssembly(), dataFolder);
            ConsoleScreen.Run(phone, Console.In, Console.Out);
        }
    }
}
