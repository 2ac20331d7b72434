// Stand-in of the melnobex loyalty service. Usage: MelnobexServer [port] [api key] [data file];
// defaults 5080, demo-key and clients.json beside the program.
using System;
using System.IO;
using System.Threading;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var apiKey = args.Length > 1 ? args[1] : "demo-key";
var dataFile = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "clients.json");
var server = new MelnobexServer.LoyaltyServer(port, apiKey, dataFile);
server.Start();
Console.WriteLine($"melnobex stand-in listening on http://127.0.0.1:{port}/load/ (api key {apiKey})");
Thread.Sleep(Timeout.Infinite);
