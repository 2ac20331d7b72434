// The rules and error paths that the jobs rest on.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MelnobexServer;
using Newtonsoft.Json;
using Resto.Front.Api.talvedor;
using Resto.Front.Api.talvedor.Models;
using Xunit;

namespace Talvedor.Tests
{
    /// <summary>
    /// Checks when a loyalty payment is refused, how offline bindings are queued and replayed, how
    /// damaged storage files are read, and how PaymentApi.Send reports failures. The last two tests
    /// free the port and put something else on it. One puts a LoyaltyServer with another key there.
    /// The other puts a raw TcpListener there, whose Reply calls script each connection so that
    /// Send's retry and error-body paths are reached.
    /// </summary>
    public class RuleTests : FrontTest
    {
        /// <summary>
        /// The rows cover no bound client, Sidorov's balance too low once choice 1 is made, and
        /// cash already covering the bill.
        /// </summary>
        [Theory]
        [InlineData(new[] { "order 101 2" }, "Не привязан клиент")]
        [InlineData(new[] { "order 101 2", "button melnobex", "phone " + Sidorov, "1" }, "Недостаточно бонусов для списания")]
        [InlineData(new[] { "order 101 2", "button melnobex", "phone " + Ivanov, Earn, "addpay cash" }, "Нельзя добавить списание сверх суммы чека")]
        public void LoyaltyPayment_IsRefusedWhenNothingCanBeSpent(string[] lines, string message)
        {
            // The lines are turned into objects because Run also accepts actions among them.
            var output = Run(lines.Append("addpay melnobexLoyalty").ToArray<object>());

            Assert.Contains("[refused] " + message, output);
            Assert.DoesNotContain("payment melnobexLoyalty", output);
        }

        [Fact]
        public void DeletedLoyaltyPayment_TurnsTheOrderBackToEarning()
        {
            var output = Run(OrderFor(Ivanov, Earn, "addpay melnobexLoyalty", "delpay melnobexLoyalty", "payscreen", "show"));

            Assert.False(Assert.Single(Stored<MelnobexData>("data.json")).redeem);
            // With the loyalty payment deleted, the order ends showing the full 700 and only the
            // dish line.
            Assert.EndsWith("to pay 700\n  101 Борщ 2 x 350 = 700\n", output.Replace("\r", ""));
        }

        [Fact]
        public void LoyaltyPrepayment_IsRefusedBeforeTheCheque()
        {
            var output = Run(OrderFor(Ivanov, Earn, "addpay melnobexLoyalty prepay", "addpay cash", "pay"));

            Assert.Contains("[refused] Нельзя списывать бонусы в предоплате", output);
            Assert.DoesNotContain("order closed", output);
        }

        [Fact]
        public void OfflineBinding_QueuesTheSaleAndItsConfirmAndReplaysThemInOrder()
        {
            // With the service down before binding, the search fails, so the client data is kept
            // and both the sale and its confirm are queued.
            Server.Stop();
            var output = Run("order 101 2", "button melnobex", "phone " + Ivanov, "addpay cash", "pay");

            Assert.Contains("[error] Нет связи с системой лояльности. Данные клиента будут сохранены", output);
            // The sale must come before its confirm, since replay follows this order.
            Assert.Equal(new[] { "/processsale", "/confirmsale" }, Stored<OfflineQueue>("offline_queue.json").ConvertAll(q => q.path));

            Server.Start();
            Run("quit");

            Assert.All(Stored<OfflineQueue>("offline_queue.json"), q => Assert.True(q.sended));
            Assert.Equal(535m, Balance(Ivanov));
        }

        [Fact]
        public void MenuUpload_ShowsTheErrorWhenTheServiceIsDown()
        {
            Server.Stop();

            Assert.Contains("[error] Connection refused", Run("button melnobex - выгрузка меню"));
        }

        [Fact]
        public void CorruptedStorageFile_ThrowsOrIsReadAsEmptyAsTheOptionSays()
        {
            // The cut-off JSON damages both files the same way.
            File.WriteAllText(Path.Combine(DataDir, "data.json"), "[{");
            File.WriteAllText(Path.Combine(DataDir, "offline_queue.json"), "[{");

            Assert.ThrowsAny<JsonException>(() => Run("quit"));
            // Reading data.json at start throws, while an OfflineQueueStorage built with false
            // returns an empty queue for the same damage.
            Assert.Empty(new OfflineQueueStorage(false).GetQueue());
        }

        [Fact]
        public void WrongApiKey_IsAnApplicationErrorWithTheBodysTextAndNoRetry()
        {
            Server.Stop();
            var other = new LoyaltyServer(Port, "other-key", Path.Combine(AppContext.BaseDirectory, "clients.json"));
            other.Start();
            // Run with no lines starts the plug-in before Send is called directly.
            Run();

            var result = PaymentApi.Send("/goods", "[]", out var error, out var networkError);
            other.Stop();

            Assert.Null(result);
            Assert.Equal("Неверный ключ api", error);
            Assert.False(networkError);
            // A single post shows that an application error from a wrong key is not retried.
            Assert.Equal(1, Posts("/goods"));
        }

        [Fact]
        public async Task Send_RetriesADroppedConnectionAndReturnsAPlainErrorBodyAsItIsAndTheStatusForAnEmptyOne()
        {
            Server.Stop();
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            // Four scripted connections serve three Send calls. The first connection is dropped
            // and Send's retry gets the 200. Then come a 500 with a body and a 502 with an empty
            // body.
            var replies = Task.Run(() =>
            {
                Reply(listener, null);
                Reply(listener, "HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\n{}");
                Reply(listener, "HTTP/1.1 500 Internal Server Error\r\nContent-Length: 4\r\nConnection: close\r\n\r\noops");
                Reply(listener, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            });
            Run();

            var result = PaymentApi.Send("/goods", "[]", out var error, out var networkError);
            var failed = PaymentApi.Send("/goods", "[]", out var error2, out var networkError2);
            var empty = PaymentApi.Send("/goods", "[]", out var error3, out var networkError3);
            await replies;
            listener.Stop();

            Assert.Equal(("{}", null, false), (result, error, networkError));
            Assert.Equal((null, "oops", false), (failed, error2, networkError2));
            // With an empty body, the error is the exception message built from the status line.
            Assert.Equal((null, "The remote server returned an error: (502) Bad Gateway.", false), (empty, error3, networkError3));
        }

        /// <summary>
        /// Reads one request and answers it with reply; null drops the connection unanswered.
        /// </summary>
        private static void Reply(TcpListener listener, string reply)
        {
            using var client = listener.AcceptTcpClient();
            if (reply == null)
                return;
            var stream = client.GetStream();
            var request = new StringBuilder();
            var buffer = new byte[4096];
            // Reads until the request ends with the [] body that every Send in this file posts.
            while (!request.ToString().EndsWith("[]"))
                request.Append(Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer)));
            stream.Write(Encoding.UTF8.GetBytes(reply));
        }
    }
}
