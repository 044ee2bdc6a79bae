// Part of the phone stand-in: the console. It prints the screen each time it changes and runs
// the commands read from the input; tests drive the same phone through Phone.Run.
using System;
using System.IO;
using System.Threading;

namespace AndroidStandIn
{
    public static class ConsoleScreen
    {
        public const string Help = "commands: tap NAME|TEXT, type NAME|HINT TEXT, pick NAME VALUE, toggle NAME, answer TEXT, back, menu, push KEY=VALUE..., network on|off, token VALUE, home, open, restart, screen, quit";

        public static void Run(Phone phone, TextReader input, TextWriter output)
        {
            var gate = new object();
            phone.Screen.Changed = text => { lock (gate) output.WriteLine(text); };
            output.WriteLine(Help);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line == "quit") break;
                var error = phone.Run(line);
                lock (gate)
                {
                    if (error != null) output.WriteLine("! " + error);
                    if (line == "screen") output.WriteLine(phone.Screen.Text);
                }
            }
        }
    }
}
