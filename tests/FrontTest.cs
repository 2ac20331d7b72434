// Runs the cashier's commands through the front stand-in, which loads talveDor as the front does,
// against the loyalty service stand-in on a free loopback port. The plug-in's settings come from
// the front stand-in's App.config with that port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using FrontHost;
using MelnobexServer;
using Newtonsoft.Json;
using Resto.Front.Api.talvedor;
using Resto.Front.Api.talvedor.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talvedor.Tests
{
    public abstract class FrontTest : IDisposable
    {
        // Clients of the stand-in's clients.json: bonuses (balance 500, earns 5%, spends up to
        // 50%), a 10% discount, and bonuses with a 5% discount but no balance.
        protected const string Ivanov = "79001234567", Petrova = "79007654321", Sidorov = "79005550000";
        protected const string Spend = "1", Earn = "2";
        protected static readonly int Port = FreePort();
        protected readonly string DataDir = Directory.CreateTempSubdirectory("talvedor").FullName;
        protected readonly StringWriter Log = new StringWriter();
        protected readonly LoyaltyServer Server = new LoyaltyServer(Port, "demo-key", Path.Combine(AppContext.BaseDirectory, "clients.json"));

        static FrontTest()
        {
            var config = Path.Combine(Path.GetTempPath(), $"talvedor-{Port}.config");
            File.WriteAllText(config, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "FrontHost.dll.config"))
                .Replace("http://127.0.0.1:5080/", $"http://127.0.0.1:{Port}/"));
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", config);
        }

        protected FrontTest()
        {
            Server.Start();
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(DataDir, true);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Typed lines; an Action among them runs before the next line is read.
        /// </summary>
        private class Script : TextReader
        {
            private readonly Queue<object> steps;

            public Script(object[] steps)
            {
                this.steps = new Queue<object>(steps);
            }

            public override string ReadLine()
            {
                while (steps.Count > 0 && steps.Peek() is Action action)
                    ((Action)steps.Dequeue())();
                return steps.Count > 0 ? (string)steps.Dequeue() : null;
            }
        }

        /// <summary>
        /// Starts the front with the plug-in, types the lines and returns what the front showed.
        /// </summary>
        protected string Run(params object[] steps)
        {
            var output = new StringWriter();
            new Front(DataDir, new Script(steps), output, Log).Run();
            return output.ToString();
        }

        /// <summary>
        /// A new order of two borscht (700) with the client bound by phone and the choice made.
        /// </summary>
        protected static object[] OrderFor(string phone, string choice, params object[] more)
        {
            return new object[] { "order 101 2", "button melnobex", "phone " + phone, choice }.Concat(more).ToArray();
        }

        /// <summary>
        /// The sums to pay that the front showed, in order.
        /// </summary>
        protected static decimal[] ToPay(string output)
        {
            return Regex.Matches(output, @"to pay ([\d.]+)").Select(m => decimal.Parse(m.Groups[1].Value)).ToArray();
        }

        protected static decimal Balance(string phone)
        {
            return (decimal)PaymentApi.SearchClient(new SearchClientRequest { search_mode = 0, search_value = phone }, out _).bonus_balance;
        }

        protected List<T> Stored<T>(string file)
        {
            return JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(Path.Combine(DataDir, file)));
        }

        protected int Posts(string path)
        {
            return Regex.Matches(Log.ToString(), "POST to URL: .*" + path).Count;
        }
    }
}
