// Tests of the plugin's jobs: the plugin runs in the host stand-in's terminal, created and joined
// as the host stand-in does it, with the run config, against the Logus stand-in on a free port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FrontHost;
using Get.Front.Logus.DB;
using Get.Front.Logus.DTOs;
using Get.Front.Logus.Handlers;
using Get.Front.Logus.Properties;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.InMemory;
using Stubs.Logus;
using Xunit;

namespace Get.Front.Logus.Tests
{
    /// <summary>
    /// The Logus stand-in with guests for the package rules; also points the plugin's settings
    /// at the run config.
    /// </summary>
    public sealed class LogusStandIn : IDisposable
    {
        private LogusServer _server;

        public LogusStandIn()
        {
            // Points the process config file at plugin.config in the output folder; this runs in
            // the fixture, which xUnit builds before the test class constructor reloads
            // Settings.Default.
            AppContext.SetData("APP_CONFIG_FILE", Path.Combine(AppContext.BaseDirectory, "plugin.config"));
            // Binding to port 0 on loopback lets the operating system choose a free port; the
            // listener is stopped again at once, so only the number is kept for the server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Restart();
        }

        /// <summary>
        /// Fixed for the fixture's lifetime, so the Url each test writes into the settings stays
        /// valid across every Restart.
        /// </summary>
        public int Port { get; }

        /// <summary>
        /// A new server on the same port, which knows none of the tokens it gave out before and
        /// answers a wrong login with the given status.
        /// </summary>
        public void Restart(int wrongLoginStatus = 400)
        {
            // The old server is disposed before the new one binds the same port; on the first call
            // from the constructor there is none yet, hence the null check.
            _server?.Dispose();
            // Scheduled dates are relative to the run day, so the guest with yesterday's
            // transaction stays in the past whenever the tests run.
            var today = DateTime.Today;
            // The four guests differ only in reservation status, transaction code and scheduled
            // date; the card test theory expects 1001 and 1006 to link and 1004 and 1005 to be
            // refused.
            var guests = new[]
            {
                Guest("1001", "IN", "2020", today),
                Guest("1004", "OUT", "2020", today),
                Guest("1005", "IN", "2021", today.AddDays(-1)),
                Guest("1006", "OUT", "2021", today)
            };
            // One account, restaurant with password secret, plus the guests joined into a JSON
            // array; WrongLoginStatus sets the status a failed login gets, 400 unless a test asks
            // for 401.
            _server = new LogusServer(Port, $@"{{""WrongLoginStatus"":{wrongLoginStatus},""Accounts"":[{{""UserName"":""restaurant"",""Password"":""secret""}}],""Guests"":[{string.Join(",", guests)}]}}");
        }

        private static string Guest(string card, string status, string code, DateTime scheduled)
        {
            // Doubled braces in the interpolated verbatim string become literal JSON braces, and
            // the "s" format writes the date as yyyy-MM-ddTHH:mm:ss; for card 1001 this yields
            // folio F-1001 and room R1001, which the linking test finds in the order's custom
            // data.
            return $@"{{""KeyCards"":[""{card}""],""Folios"":[{{""FolioNo"":""F-{card}"",""Reservation"":{{""Status"":""{status}"",""CurrentTimeline"":{{""RoomCode"":""R{card}""}},""Transactions"":[{{""TransactionCode"":{{""Code"":""{code}""}},""ScheduledDate"":""{scheduled:s}""}}]}}}}]}}";
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    /// <summary>
    /// One LogusStandIn is shared by all tests of the class, while xUnit makes a new instance, and
    /// so a new terminal and host, for each test.
    /// </summary>
    public sealed class PluginTests : IClassFixture<LogusStandIn>, IDisposable
    {
        /// <summary>
        /// Substrings matched against terminal output lines through Shown.
        /// </summary>
        private const string Started = "Get.Front.Logus - Плагин успешно запущен!";
        private const string Linked = "Гость успешно привязан к заказу";
        private readonly LogusStandIn _logus;
        /// <summary>
        /// Loaded afresh from terminal.json for each test instance.
        /// </summary>
        private readonly Terminal _terminal = new Terminal(TerminalData.Load(Path.Combine(AppContext.BaseDirectory, "terminal.json")));
        private readonly PluginHost _host;

        public PluginTests(LogusStandIn logus)
        {
            _logus = logus;
            Settings.Default.Reload();
            Settings.Default.Url = $"http://127.0.0.1:{logus.Port}/";
            // The host is only created here; each test calls Start itself, after any setup the
            // start checks must see.
            _host = new PluginHost(_terminal, typeof(LogusPlugin).Assembly.Location);
        }

        public void Dispose()
        {
            // Stopping first and then restarting the server gives the next test a server with the
            // default 400 status and no tokens from this one.
            _host.Stop();
            _logus.Restart();
        }

        /// <summary>
        /// The discount type the start checks look for; tests change its Id or IsAutomatic to make
        /// a check fail.
        /// </summary>
        private DiscountType PluginDiscount => _terminal.Data.DiscountTypes[0];

        private bool Shown(string text)
        {
            // A substring match on any output line, so a longer message containing the text also
            // counts.
            return _terminal.Output.Any(line => line.Contains(text));
        }

        private Order OrderOf(params string[] products)
        {
            // AddProduct takes no order; the tests rely on it adding to the order NewOrder just
            // made.
            var order = _terminal.NewOrder();
            foreach (var product in products)
                _terminal.AddProduct(product);
            return order;
        }

        private static void Completes(Action step)
        {
            // The step runs on a pool thread, so a step that never returns fails the test after 30
            // seconds instead of hanging the run.
            Assert.True(Task.Run(step).Wait(TimeSpan.FromSeconds(30)), "the step did not return");
        }

        private void SwipeCard(string track2)
        {
            // ReadLine is set before the button press, so the plugin's card prompt reads this
            // track as its input.
            _terminal.ReadLine = () => track2;
            _terminal.PressButton("Logus");
        }

        [Fact]
        public void StartSignsInAddsTheButtonAndKeepsLinksOfNewOrdersOnly()
        {
            var open = _terminal.NewOrder();
            var paid = _terminal.NewOrder();
            paid.Status = OrderStatus.Closed;
            // Links for an open order, a closed one and an id with no order at all; after start
            // only the open order's link should remain.
            var links = new[] { open.Id, paid.Id, Guid.NewGuid() }.Select(id => new OrderInfo { OrderId = id }).ToList();
            _terminal.AddOrUpdateCustomData("LogusUser", JsonConvert.SerializeObject(new CustomDataOrder { OrdersInfo = links }));

            _host.Start();

            Assert.True(Shown(Started));
            Assert.Contains("Logus", _terminal.Buttons);
            Assert.NotNull(_terminal.TryGetCustomData("LogusApi"));
            // The plugin's in-memory copy of the links, read after Start has loaded and pruned
            // them.
            Assert.Equal(new[] { open.Id }, CustomDataDb.CurrentCustomData.OrdersInfo.Select(i => i.OrderId));
        }

        [Theory]
        [InlineData("PIN", "Некорректный пин-код в конфигурационном файле.")]
        [InlineData("DiscountId", "Не настроена скидка для работы с заказами с гостями Logus.")]
        [InlineData("IsAutomatic", "Некорректная настройка у скидкм 'Logus ALL IN'.")]
        [InlineData("ApiPassword", "Некорректно указан(-ы) логин и(-ли) пароль для подключения к серверу Logus.")]
        [InlineData("ApiPassword refused with 401", "Некорректно указан(-ы) логин и(-ли) пароль для подключения к серверу Logus.")]
        public void FailedStartCheckShowsItsErrorAndShutsThePluginDown(string broken, string error)
        {
            // Each case breaks exactly one thing the start check looks at, and every one must end
            // in Shutdown without the started message.
            switch (broken)
            {
                case "PIN":
                    // With no users left, the PIN from the config matches nobody.
                    _terminal.Data.Users.Clear();
                    break;
                case "DiscountId":
                    // A new Id means the configured DiscountId no longer finds this discount type.
                    PluginDiscount.Id = Guid.NewGuid();
                    break;
                case "IsAutomatic":
                    PluginDiscount.IsAutomatic = true;
                    break;
                case "ApiPassword":
                    Settings.Default.ApiPassword = "wrong";
                    break;
                case "ApiPassword refused with 401":
                    // The server now refuses the wrong login with 401 rather than 400, and the
                    // plugin must show the same login error for both.
                    _logus.Restart(401);
                    Settings.Default.ApiPassword = "wrong";
                    break;
            }

            Completes(_host.Start);

            Assert.True(Shown(error));
            Assert.True(Shown("[host] the plugin called Shutdown()"));
            Assert.False(Shown(Started));
        }

        [Fact]
        public void KeyCardOfAnAllInGuestLinksTheOrderAndDiscountsItsCodedItems()
        {
            _host.Start();
            var order = OrderOf("Cola", "Breakfast");

            SwipeCard("1001");

            Assert.True(Shown("Гость успешно привязан к заказу и применена скидка для All Inclusive."));
            // Cola keeps its 100, while the coded Breakfast is discounted to zero.
            Assert.Equal(new[] { 100m, 0m }, order.Items.Select(i => i.ResultSum));
            Assert.Contains("\"RoomCode\":\"R1001\"", _terminal.TryGetCustomData("LogusUser"));
        }

        [Theory]
        [InlineData("9999", "Не удалось найти гостя по номеру карты.", false)]
        [InlineData("1004", "Данная карта не участвует в прорамме All inclusive.", false)]
        [InlineData("1005", "Данная карта не участвует в прорамме All inclusive.", false)]
        [InlineData("1006", Linked, true)]
        [InlineData("", null, false)]
        public void CardLinksTheOrderOnlyForAGuestWithAPackageInForce(string card, string popup, bool linked)
        {
            // 1004: ALL IN while not checked in; 1005: one-time service yesterday; 1006: today.
            _host.Start();
            var order = OrderOf("Breakfast");

            SwipeCard(card);

            // A blank card must show no popup at all; every other card shows exactly one.
            Assert.Equal(popup == null ? 0 : 1, _terminal.Output.Count(line => line.StartsWith("[popup]")));
            Assert.True(popup == null || Shown(popup));
            Assert.Equal(linked, CustomDataDb.Contains(order.Id));
        }

        [Fact]
        public void OrderChangesKeepTheDiscountOfLinkedOrdersAndRemoveItFromOthers()
        {
            _host.Start();
            var linked = OrderOf("Breakfast");
            SwipeCard("1001");

            // A second Breakfast on the linked order raises the discount from 300 to 600, two
            // items at 300 each.
            _terminal.AddProduct("Breakfast");
            Assert.Equal(600m, linked.AppliedDiscounts.Single().DiscountSum);

            var other = _terminal.NewOrder();
            // A plugin discount added by hand to an unlinked order is removed on the next change
            // to that order.
            _terminal.AddFlexibleSumDiscount(100m, PluginDiscount, other, null);
            _terminal.AddProduct("Cola");
            Assert.Empty(other.Discounts);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PaymentDiscountsALinkedOrder(bool selective)
        {
            Settings.Default.SetSelectiveDiscount = selective;
            _host.Start();
            var order = OrderOf("Cola", "Breakfast");
            // The link is stored directly, without a swipe, so only the payment path applies the
            // discount.
            CustomDataDb.TryAddCustomData(new OrderInfo { OrderId = order.Id, RoomCode = "R1001" });

            _terminal.Pay();

            Assert.True(Shown($"Скидка успешно применена к заказу {order.Number}"));
            Assert.Equal(300m, order.AppliedDiscounts.Single().DiscountSum);
            // A whole-order discount takes the Cola first; a selective one only the Breakfast.
            Assert.Equal(selective ? 100m : 0m, order.Items[0].ResultSum);
        }

        [Fact]
        public void PaymentStoresTheRoomCodeOnlyOnALinkedDiscountedOrder()
        {
            _host.Start();
            var discounted = OrderOf("Breakfast");
            SwipeCard("1001");
            _terminal.Pay();
            Assert.Equal(("R1001", true), discounted.ExternalData["Logus"]);

            var undiscounted = OrderOf("Cola");
            SwipeCard("1001");
            // The room code is set in advance to show that payment removes it from an order that
            // gets no discount.
            undiscounted.ExternalData["Logus"] = ("R1001", true);
            _terminal.Pay();
            Assert.True(Shown("Нет позиций, к которым можно применить скидку."));
            Assert.Empty(undiscounted.ExternalData);
        }

        [Fact]
        public void AfterTheServerForgetsTheTokenTheNextSearchSignsInAgain()
        {
            _host.Start();
            // The token the plugin saved on start; after Restart the server no longer knows it,
            // and the next search must sign in again and store a different one.
            var token = _terminal.TryGetCustomData("LogusApi");
            _logus.Restart();
            OrderOf("Breakfast");

            SwipeCard("1001");
            Assert.True(Shown(Linked));
            Assert.NotEqual(token, _terminal.TryGetCustomData("LogusApi"));

            _logus.Restart();
            // With the server reset and the password wrong, the sign-in retried during the search
            // fails and its message is shown.
            Settings.Default.ApiPassword = "wrong";
            SwipeCard("1001");
            Assert.True(Shown("Не удалось провести авторизацию. Проверьте логин и пароль от сервера Logus в конфигурационном файле."));
        }

        [Fact]
        public void AfterStopOrderChangesNoLongerReachThePlugin()
        {
            _host.Start();
            var order = _terminal.NewOrder();
            // The discount is added while the host runs, so its survival after Stop shows that the
            // order change no longer reached the plugin.
            _terminal.AddFlexibleSumDiscount(100m, PluginDiscount, order, null);

            _host.Stop();
            _terminal.AddProduct("Cola");

            Assert.Single(order.Discounts);
            Assert.Empty(_terminal.Buttons);
        }

        [Fact]
        public void OnlyUndeletedItemsWithTheAllInCodeAreDiscountItems()
        {
            // A bare order with no host; TryGetDiscountItem is static and needs only the items.
            var order = new Order(1);
            var items = new List<OrderItem>
            {
                new OrderItem(order, new Product { Price = 150, DescriptionForeign = "{\"code\":\"2020\"}" }, 2),
                new OrderItem(order, new Product { Price = 150, DescriptionForeign = "{\"code\":\"2021\"}" }, 1),
                new OrderItem(order, new Product { Price = 150, DescriptionForeign = "{\"code\":\"2020\"}" }, 1) { Deleted = true },
                new OrderItem(order, new Product { Price = 150, DescriptionForeign = "Завтрак\n{ \"code\" :\n \"2020\" }" }, 1)
            };

            Assert.True(OrderHandler.TryGetDiscountItem(items, out var found));
            // Item 0 counts 2 × 150 = 300; item 1 has another code, item 2 is deleted, and item 3
            // is found even with text before the JSON and spaces around the colon.
            Assert.Equal(new[] { (items[0].Id, 300m), (items[3].Id, 150m) }, found);
        }

        [Fact]
        public void NoDiscountIsAddedToAnUnchangedOrderNorAfterTheBill()
        {
            _host.Start();
            var order = OrderOf("Breakfast");
            SwipeCard("1001");
            // Returns false because the swipe already applied the discount and the order has not
            // changed since.
            Assert.False(OrderHandler.ApplyDiscountForOrderItems(order));

            var billed = OrderOf("Breakfast");
            // Setting BillTime marks the order as billed, after which the swipe must refuse to add
            // a discount.
            billed.BillTime = DateTime.Now;
            SwipeCard("1001");
            Assert.True(Shown("Нельзя применить скидку после печати пречека."));
            Assert.Empty(billed.Discounts);
        }
    }
}
