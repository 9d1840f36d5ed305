// Stand-in for the POS terminal: a plain in-memory implementation of the Resto.Front.Api
// stand-in, with the cashier's actions that the host stand-in and the tests drive. Popups,
// messages and the log are written to the console and kept in Output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Text;
using System.Text.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory
{
    /// <summary>
    /// The terminal's data file: discount types, users and products.
    /// </summary>
    public class TerminalData
    {
        public List<DiscountType> DiscountTypes { get; set; } = new List<DiscountType>();

        public List<User> Users { get; set; } = new List<User>();

        public List<Product> Products { get; set; } = new List<Product>();

        public static TerminalData Load(string path)
        {
            return JsonSerializer.Deserialize<TerminalData>(File.ReadAllText(path));
        }
    }

    public class DiscountType : IDiscountType
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public bool Deleted { get; set; }

        public bool IsActive { get; set; }

        public bool CanApplyManually { get; set; }

        public bool CanApplySelectively { get; set; }

        public bool DiscountByFlexibleSum { get; set; }

        public bool CanApplyByDiscountCard { get; set; }

        public bool IsAutomatic { get; set; }

        public bool CanApplyByCardNumber { get; set; }
    }

    public class User : ICredentials
    {
        public string Name { get; set; }

        public string Pin { get; set; }
    }

    public class Product : IProduct
    {
        public string Name { get; set; }

        public decimal Price { get; set; }

        public string DescriptionForeign { get; set; } = string.Empty;
    }

    public class Order : IOrder
    {
        public Order(int number)
        {
            Number = number;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public int Number { get; }

        public OrderStatus Status { get; set; } = OrderStatus.New;

        public List<OrderItem> Items { get; } = new List<OrderItem>();

        IReadOnlyList<IOrderRootItem> IOrder.Items => Items;

        public List<Discount> Discounts { get; } = new List<Discount>();

        IReadOnlyList<IDiscountItem> IOrder.Discounts => Discounts;

        public IReadOnlyList<IAppliedDiscount> AppliedDiscounts => Discounts.Select(d => new AppliedDiscount(d, d.SumByItem(this))).ToList();

        public DateTime? BillTime { get; set; }

        public Guid LastChangedTerminalId { get; set; }

        public Dictionary<string, (string Value, bool IsPublic)> ExternalData { get; } = new Dictionary<string, (string Value, bool IsPublic)>();
    }

    public class OrderItem : IOrderProductItem
    {
        private readonly Order _order;

        public OrderItem(Order order, Product product, decimal amount)
        {
            _order = order;
            Product = product;
            Price = product.Price;
            Amount = amount;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public bool Deleted { get; set; }

        public Product Product { get; }

        IProduct IOrderProductItem.Product => Product;

        public decimal Price { get; }

        public decimal Amount { get; }

        public decimal ResultSum => Price * Amount - _order.AppliedDiscounts.Sum(d => d.DiscountSumByOrderItemId.TryGetValue(Id, out var sum) ? sum : 0);
    }

    public class Discount : IDiscountItem
    {
        public Discount(IDiscountType discountType, decimal sum)
        {
            DiscountType = discountType;
            Sum = sum;
        }

        public IDiscountType DiscountType { get; }

        public decimal Sum { get; }

        /// <summary>
        /// The sum on each item of a selective discount; null when the discount is on the whole order.
        /// </summary>
        public Dictionary<Guid, decimal> SelectiveSums { get; set; }

        /// <summary>
        /// A whole-order discount fills the items in their order, each up to its price times amount.
        /// </summary>
        public Dictionary<Guid, decimal> SumByItem(Order order)
        {
            var sums = new Dictionary<Guid, decimal>();
            var left = Sum;
            foreach (var item in order.Items.Where(i => !i.Deleted))
            {
                var full = item.Price * item.Amount;
                var sum = SelectiveSums == null ? Math.Min(left, full)
                    : SelectiveSums.TryGetValue(item.Id, out var selective) ? Math.Min(selective, full) : 0;
                left -= sum;
                if (sum != 0)
                    sums[item.Id] = sum;
            }
            return sums;
        }
    }

    public class AppliedDiscount : IAppliedDiscount
    {
        public AppliedDiscount(IDiscountItem discount, IReadOnlyDictionary<Guid, decimal> sumByItem)
        {
            Discount = discount;
            DiscountSumByOrderItemId = sumByItem;
        }

        public IDiscountItem Discount { get; }

        public decimal DiscountSum => DiscountSumByOrderItemId.Values.Sum();

        public IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }

    public class Terminal : IOperationService, INotificationService, ILog, IViewManager, ITerminal, IPointOfSale, INavigatingToPaymentScreenOperationContext
    {
        private readonly Dictionary<string, string> _customData = new Dictionary<string, string>();
        private readonly List<(string Caption, Action<(IOrder, IOperationService, IViewManager)> Callback)> _buttons = new List<(string, Action<(IOrder, IOperationService, IViewManager)>)>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> _navigatingToPaymentScreen = new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();

        public Terminal(TerminalData data)
        {
            Data = data;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public TerminalData Data { get; }

        public List<Order> Orders { get; } = new List<Order>();

        /// <summary>
        /// The order open on the order edit screen, or null.
        /// </summary>
        public Order CurrentOrder { get; private set; }

        /// <summary>
        /// Every line the terminal has shown.
        /// </summary>
        public List<string> Output { get; } = new List<string>();

        /// <summary>
        /// Where the card dialog reads its line from.
        /// </summary>
        public Func<string> ReadLine { get; set; } = Console.ReadLine;

        public IEnumerable<string> Buttons => _buttons.Select(b => b.Caption);

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;

        public IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => _navigatingToPaymentScreen;

        public void Show(string line)
        {
            Output.Add(line);
            Console.WriteLine(line);
        }

        // The cashier's actions.

        public Order NewOrder()
        {
            CurrentOrder = new Order(Orders.Count + 1);
            Orders.Add(CurrentOrder);
            return CurrentOrder;
        }

        public void AddProduct(string name, decimal amount = 1)
        {
            var product = Data.Products.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                          ?? throw new ArgumentException($"No product named {name}.");
            OpenOrder().Items.Add(new OrderItem(CurrentOrder, product, amount));
            Changed();
        }

        /// <summary>
        /// Deletes the item with this number, counting from 1.
        /// </summary>
        public void RemoveItem(int number)
        {
            OpenOrder().Items[number - 1].Deleted = true;
            Changed();
        }

        public void PressButton(string caption)
        {
            var button = _buttons.FirstOrDefault(b => b.Caption == caption);
            if (button.Callback == null)
                throw new ArgumentException($"The order edit screen has no button {caption}.");
            button.Callback((OpenOrder(), this, this));
        }

        /// <summary>
        /// Goes to the payment screen, then pays and closes the order.
        /// </summary>
        public void Pay()
        {
            _navigatingToPaymentScreen.OnNext((OpenOrder(), this, this, this, this));
            CurrentOrder.Status = OrderStatus.Closed;
            Show($"[terminal] paid and closed: {Describe(CurrentOrder)}");
            CurrentOrder = null;
        }

        public string Describe(Order order)
        {
            var text = new StringBuilder($"Order {order.Number} ({order.Status})");
            for (var i = 0; i < order.Items.Count; i++)
            {
                var item = order.Items[i];
                text.Append($"\n  {i + 1}. {item.Product.Name} {item.Amount} x {item.Price} = {item.ResultSum}{(item.Deleted ? " (deleted)" : string.Empty)}");
            }
            foreach (var discount in order.AppliedDiscounts)
                text.Append($"\n  discount {discount.Discount.DiscountType.Name}: {discount.DiscountSum}");
            foreach (var data in order.ExternalData)
                text.Append($"\n  external data {data.Key} = {data.Value.Value}{(data.Value.IsPublic ? " (public)" : string.Empty)}");
            text.Append($"\n  buttons: {string.Join(", ", Buttons)}");
            return text.ToString();
        }

        private Order OpenOrder()
        {
            return CurrentOrder ?? throw new InvalidOperationException("No order is open.");
        }

        private void Changed()
        {
            CurrentOrder.LastChangedTerminalId = Id;
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(CurrentOrder, EntityEventType.Updated));
        }

        // IOperationService.

        public void AddErrorMessage(string message, string sender) => Show($"[error] {sender}: {message}");

        public void AddNotificationMessage(string message, string sender) => Show($"[notification] {sender}: {message}");

        public string TryGetCustomData(string key) => _customData.TryGetValue(key, out var value) ? value : null;

        public void AddOrUpdateCustomData(string key, string value) => _customData[key] = value;

        public bool TryRemoveCustomData(string key) => _customData.Remove(key);

        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new ArgumentException($"No order {orderId}.");

        public IOrder TryGetOrderById(Guid orderId) => Orders.FirstOrDefault(o => o.Id == orderId);

        public void EditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> edit) => edit((OpenOrder(), this, this));

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials) => ((Order)order).Discounts.Add(new Discount(discountType, sum));

        public void ChangeSelectiveDiscount(IEnumerable<(Guid orderItemId, decimal sum)> items, IOrder order, IDiscountType discountType, ICredentials credentials)
        {
            ((Order)order).Discounts.First(d => d.DiscountType.Id == discountType.Id).SelectiveSums = items.ToDictionary(i => i.orderItemId, i => i.sum);
        }

        public void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials) => ((Order)order).Discounts.Remove((Discount)discount);

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials) => ((Order)order).ExternalData[key] = (value, isPublic);

        public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials) => ((Order)order).ExternalData.Remove(key);

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback)
        {
            var button = (caption, callback);
            _buttons.Add(button);
            return Disposable.Create(() => _buttons.Remove(button));
        }

        public ITerminal GetHostTerminal() => this;

        public ICredentials AuthenticateByPin(string pin) => Data.Users.FirstOrDefault(u => u.Pin == pin) ?? throw new UnauthorizedAccessException("No user has this PIN.");

        public IReadOnlyList<IDiscountType> GetDiscountTypes() => Data.DiscountTypes;

        // ILog.

        public void Info(string message) => Show($"[log] INFO {message}");

        public void Warn(string message) => Show($"[log] WARN {message}");

        public void Error(string message) => Show($"[log] ERROR {message}");

        public void Error(string message, Exception exception) => Show($"[log] ERROR {message} {exception}");

        // IViewManager.

        public void ShowOkPopup(string title, string message, string buttonText = null) => Show($"[popup] {title}: {message}");

        /// <summary>
        /// Reads the next line as the card's track 2; an empty line is an empty card.
        /// </summary>
        public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings)
        {
            Show($"[dialog] {title}: {hint}{(settings.EnableCardSlider ? $" / {settings.TabTitleBarcode}" : string.Empty)}");
            var line = ReadLine();
            // Unlike the terminal's on-screen dialog, this one gives the cashier nothing to swipe
            // or type into. The next line from ReadLine becomes track 2 after trimming, so even an
            // empty line is a card. Only the end of input (null) counts as a cancelled dialog.
            return line == null ? null : new CardInputDialogResult(line.Trim());
        }
    }
}
