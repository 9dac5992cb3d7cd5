// Starts one Lutron device stand-in from the command line:
//   radiora   [--host H] [--port P] [--zones MAP0[,MAP1[,MAP2]]]
//   homeworks [--host H] [--port P] [--name N] [--user U --password W]
//   shades    [--host H] [--port P] --user U --password W [--xml FILE (default: the copy beside the program)]
// It prints the port it listens on and runs until Ctrl-C or until it is stopped. The radiora
// stand-in also reads lines "zone SYSTEM ZONE on|off" and "sys SYSTEM online|offline".
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace LutronStandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var o = new Dictionary<string, string>();
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                o[args[i].TrimStart('-')] = args[i + 1];
            }
            string host = o.GetValueOrDefault("host", "127.0.0.1");
            int port = int.Parse(o.GetValueOrDefault("port", "0"));
            LineServer device;
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "radiora":
                    device = new RadioRARepeater(host, port, o.GetValueOrDefault("zones", "1").Split(','));
                    break;
                case "homeworks":
                    device = new HomeWorksProcessor(host, port, o.GetValueOrDefault("name", "QSE"), o.GetValueOrDefault("user", ""), o.GetValueOrDefault("password", ""));
                    break;
                case "shades":
                    device = new ShadeController(host, port, o.GetValueOrDefault("user", ""), o.GetValueOrDefault("password", ""), o.GetValueOrDefault("xml", Path.Combine(AppContext.BaseDirectory, "DbXmlInfo.xml")));
                    break;
                default:
                    Console.Error.WriteLine("usage: radiora|homeworks|shades [--host H] [--port P] [--zones M0,M1,M2] [--name N] [--user U] [--password W] [--xml FILE]");
                    return 2;
            }
            Console.WriteLine("listening on " + host + ":" + device.Port);
            if (device is ShadeController)
            {
                Console.WriteLine("serving http://" + host + ShadeController.XmlImportPath);
            }
            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                done.Set();
            };
            if (device is RadioRARepeater r)
            {
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        string[] w = line.Trim().Split(' ');
                        if (w.Length > 3 && w[0] == "zone")
                        {
                            r.SetZone(int.Parse(w[1]), int.Parse(w[2]), w[3] == "on");
                        }
                        else if (w.Length > 2 && w[0] == "sys")
                        {
                            r.SetSystemOnline(int.Parse(w[1]), w[2] == "online");
                        }
                    }
                }) { IsBackground = true }.Start();
            }
            done.Wait();
            device.Dispose();
            return 0;
        }
    }
}
