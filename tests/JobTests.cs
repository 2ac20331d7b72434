// One test a job of the plug-in, typed into the front stand-in as a cashier does.
using System;
using System.Linq;
using Resto.Front.Api.talvedor.Models;
using Xunit;

namespace Talvedor.Tests
{
    /// <summary>
    /// Runs each job end to end through Run, which takes cashier lines and actions in order and
    /// returns the screen text. Each test then checks that text, the log, the JSON records kept in
    /// the data folder, post counts per path and client balances on the loyalty service. The
    /// expected amounts build on a 700 bill of two 350 items and a starting balance of 500.
    /// </summary>
    public class JobTests : FrontTest
    {
        [Fact]
        public void BindGuest_ByCard_ShowsTheClientAndKeepsTheChoice()
        {
            var output = Run("order 101 2", "button melnobex", "card 1234", Spend);

            Assert.Contains("ФИО: Иванов Иван", output);
            Assert.Contains("Доступно к списанию: 350", output);
            // Exactly one record is kept for the order, and it holds both the card search and the
            // cashier's later choice to spend.
            var data = Assert.Single(Stored<MelnobexData>("data.json"));
            Assert.Equal("1001", data.search_response.client_id);
            Assert.Equal(1, data.search_request.search_mode);
            Assert.True(data.redeem);
        }

        [Fact]
        public void PromoCode_IsCheckedKeptReplacedAndRemoved()
        {
            // After a code is already applied, the next promo entry takes a choice first: 1
            // replaces the code and 2 removes it, as the amounts below show.
            var output = Run(OrderFor(Ivanov, Earn,
                "button melnobex - промокод", "NOPE",
                "button melnobex - промокод", "SALE10", Earn, "show",
                "button melnobex - промокод", "1", "SALE5", Earn, "show",
                "button melnobex - промокод", "2", "show"));

            Assert.Contains("[error] Промокод не найден", output);
            // The amounts run 700 with no code, 630 with SALE10 (10% off), 665 after SALE5
            // replaces it (5% off), and 700 again once it is removed. NOPE is refused and changes
            // nothing.
            Assert.Equal(new[] { 700m, 630m, 665m, 700m }, ToPay(output));
        }

        [Fact]
        public void Repricing_PutsTheBillDiscountOnTheOrderAndUnbindClearsIt()
        {
            // Choice 1 applies the bill discount. Pressing the button again and choosing 2 unbinds
            // the client.
            var output = Run(OrderFor(Petrova, "1", "show", "button melnobex", "2", "show"));

            Assert.Contains("discount MOP: 70", output);
            // 70 is 10% of 700 and appears as an MOP discount line. Unbinding restores 700 and
            // leaves data.json empty.
            Assert.Equal(new[] { 700m, 630m, 700m }, ToPay(output));
            Assert.Empty(Stored<MelnobexData>("data.json"));
        }

        [Fact]
        public void PaymentScreen_AddsTheAllowedBonusPayment()
        {
            var output = Run(OrderFor(Ivanov, Spend, "payscreen", "show"));

            // Only the 350 shown as available to spend is added, not the whole 500 balance.
            Assert.Contains("payment melnobexLoyalty: 350 New", output);
        }

        [Fact]
        public void LoyaltyPayment_SpendsTheBonusesWhenPaid()
        {
            var output = Run(OrderFor(Ivanov, Earn, "addpay melnobexLoyalty", "addpay cash", "pay"));

            Assert.Contains("payment melnobexLoyalty: 350 New", output);
            Assert.Contains("order closed", output);
            // The balance starts at 500, loses the 350 spent and gains 17.5, which is 5% of the
            // 350 paid in cash.
            Assert.Equal(500m - 350m + 17.5m, Balance(Ivanov));
        }

        /// <summary>
        /// Both rows put the same manual discount of 50 on the order but are refused with different
        /// messages.
        /// </summary>
        [Theory]
        [InlineData(Petrova, "1", "Скидка была изменена вручную")]
        [InlineData(Ivanov, Earn, "Неверная сумма скидки")]
        public void BeforePayment_ADiscountChangedByHandIsRefused(string phone, string choice, string message)
        {
            var output = Run(OrderFor(phone, choice, "discount 50", "addpay cash", "pay"));

            Assert.Contains("[refused] " + message, output);
            Assert.DoesNotContain("order closed", output);
            // A refused payment sends no confirm, so the stored record keeps confirm_sale_request
            // null.
            Assert.Null(Assert.Single(Stored<MelnobexData>("data.json")).confirm_sale_request);
        }

        [Fact]
        public void Storno_RefundsTheSale()
        {
            var output = Run(OrderFor(Ivanov, Earn, "addpay cash", "pay", "storno"));

            Assert.Contains("payments storned", output);
            // After storno the balance is back at 500, so the bonuses earned on the sale are taken
            // back.
            Assert.Equal(500m, Balance(Ivanov));
            Assert.True(Assert.Single(Stored<MelnobexData>("data.json")).canceled);
        }

        [Fact]
        public void ClosedOrder_IsConfirmedOnce()
        {
            // The second pay must not post a second confirm. 535 is 500 plus 5% of 700.
            Run(OrderFor(Ivanov, Earn, "addpay cash", "pay", "pay"));

            Assert.Equal(1, Posts("/confirmsale"));
            Assert.Equal(535m, Balance(Ivanov));
            Assert.True(Assert.Single(Stored<MelnobexData>("data.json")).confirmed);
        }

        [Fact]
        public void Offline_AFailedConfirmIsQueuedAndReplayedWhenTheServiceAnswers()
        {
            // Server.Stop is passed as an action so it runs after binding and before payment,
            // which leaves only the confirm to fail.
            var output = Run(OrderFor(Ivanov, Earn, (Action)Server.Stop, "addpay cash", "pay"));

            Assert.Contains("order closed", output);
            var queued = Assert.Single(Stored<OfflineQueue>("offline_queue.json"));
            Assert.Equal("/confirmsale", queued.path);
            Assert.False(queued.sended);

            Server.Start();
            // This second run, with only quit, replays the queue against the restarted service and
            // marks the entry as sent.
            Run("quit");

            Assert.True(Assert.Single(Stored<OfflineQueue>("offline_queue.json")).sended);
            Assert.Equal(535m, Balance(Ivanov));
        }

        [Fact]
        public void MenuUpload_SendsTheMenuTree()
        {
            var output = Run("button melnobex - выгрузка меню");

            Assert.Contains("[melnobex] Успешная выгрузка меню", output);
            // The count of accepted items is checked in the log, not on the screen.
            Assert.Contains("Принято позиций меню: 5", Log.ToString());
        }

        [Fact]
        public void Start_LogsTheSettingsAndTheOrderDataSurvivesARestart()
        {
            // The restart comes after the client is bound, and the button is pressed again
            // afterwards.
            var output = Run(OrderFor(Ivanov, Earn, "restart", "button melnobex", Earn));

            Assert.Contains($"Current settings: server: http://127.0.0.1:{Port}/load/, api_key: <set>, discount_type: MOP", Log.ToString());
            // The phone prompt appears once, so after the restart the client comes from stored
            // data instead of a new search, and the name is shown both times.
            Assert.Single(output.Split("Номер телефона:").Skip(1));
            Assert.Equal(2, output.Split("ФИО: Иванов Иван").Length - 1);
        }
    }
}
