// The example that does the host's part: `mono FrontHost.exe [guests-file]` starts the loyalty
// service stand-in and the plug-in, then reads one cashier action per line from standard input.
using System;
using System.IO;

namespace FrontHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (Environment.GetEnvironmentVariable("FRONTHOST_LOG") != null)
            {
                log4net.Config.BasicConfigurator.Configure();
            }

            var guestsFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "guests.xml");
            using (var front = new Front(guestsFile, new Uri("http://127.0.0.1:8731/"), Path.Combine(Environment.CurrentDirectory, "FrontHostData")))
            {
                front.Start();
                Console.WriteLine("Ready. Type 'help' for the commands.");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }

                    Console.WriteLine("> " + line);
                    try
                    {
                        if (!front.Execute(line))
                        {
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("[error] " + e.GetType().Name + ": " + e.Message);
                    }
                }
            }

            return 0;
        }
    }
}
