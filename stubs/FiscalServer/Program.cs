// Stand-in for the tax service's fiscal server: the console program.
//   serve --port N --state <dir> [--registry <file>] [--version 1.0.0.0]
//   makekey --out <file.pfx> --password <pwd> --tin <tin> --name "<name>" [--org "<org>"] [--edrpou <code>]
//           [--days 365] [--from-days -1] [--encryption]
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace FiscalServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Console.OutputEncoding = Encoding.UTF8;
            var opt = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
                if (args[i].StartsWith("--"))
                    opt[args[i].Substring(2)] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
            string Get(string name, string def = null) => opt.TryGetValue(name, out string v) ? v : def;
            string verb = args.Length > 0 ? args[0] : "";
            try
            {
                if (verb == "serve")
                {
                    var server = new Server(int.Parse(Get("port", "8643")), Get("state", "fsstate"), Get("registry"), Get("version", "1.0.0.0"));
                    server.Start();
                    Console.WriteLine($"Fiscal server stand-in listening on {server.BaseUrl} (version file http://127.0.0.1:{server.Port}/version.txt)");
                    var stop = new ManualResetEventSlim();
                    Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
                    stop.Wait();
                    server.Stop();
                    return 0;
                }
                if (verb == "makekey" && Get("out") != null && Get("password") != null && Get("tin") != null)
                {
                    KeyMaker.Make(Get("out"), Get("password"), Get("tin"), Get("name", "Касир " + Get("tin")), Get("org"), Get("edrpou"),
                        int.Parse(Get("days", "365")), int.Parse(Get("from-days", "-1")), Get("encryption") == "true");
                    Console.WriteLine("Key written to " + Get("out"));
                    return 0;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            Console.Error.WriteLine("usage: serve --port N --state <dir> [--registry <file>] [--version 1.0.0.0]");
            Console.Error.WriteLine("       makekey --out <file.pfx> --password <pwd> --tin <tin> --name \"<name>\" [--org \"<org>\"] [--edrpou <code>] [--days 365] [--from-days -1] [--encryption]");
            return 2;
        }
    }
}
