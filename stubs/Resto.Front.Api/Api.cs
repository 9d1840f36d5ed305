// Stand-in for the POS host's plugin API (Resto.Front.Api). It holds only the types and members
// that Get.Front.Logus calls, written from those calls; the host checks licences before it loads
// a plugin, so nothing here does.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// The plugin class that the host creates; the host disposes it when the plugin stops.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>
    /// The host's services for the running plugin.
    /// </summary>
    public static class PluginContext
    {
        private static Action _shutdown;

        public static IOperationService Operations { get; private set; }

        public static INotificationService Notifications { get; private set; }

        public static ILog Log { get; private set; }

        /// <summary>
        /// Set by the host before it creates the plugin; <paramref name="shutdown"/> reports
        /// <see cref="Shutdown"/> to the host.
        /// </summary>
        public static void Initialize(IOperationService operations, INotificationService notifications, ILog log, Action shutdown)
        {
            Operations = operations;
            Notifications = notifications;
            Log = log;
            _shutdown = shutdown;
        }

        /// <summary>
        /// Asks the host to stop the plugin.
        /// </summary>
        public static void Shutdown()
        {
            _shutdown?.Invoke();
        }
    }

    public interface ILog
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);

        void Error(string message, Exception exception);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }

        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
    }

    public interface IOperationService
    {
        void AddErrorMessage(string message, string sender);

        void AddNotificationMessage(string message, string sender);

        /// <summary>
        /// The value stored under the key, or null.
        /// </summary>
        string TryGetCustomData(string key);

        void AddOrUpdateCustomData(string key, string value);

        bool TryRemoveCustomData(string key);

        /// <summary>
        /// Throws when the terminal has no such order.
        /// </summary>
        IOrder GetOrderById(Guid orderId);

        IOrder TryGetOrderById(Guid orderId);

        /// <summary>
        /// Runs the edit on the order open on the order edit screen; throws
        /// <see cref="InvalidOperationException"/> when no order is open.
        /// </summary>
        void EditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> edit);

        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials);

        /// <summary>
        /// Limits the order's discount of this type to the given items, each with its sum.
        /// </summary>
        void ChangeSelectiveDiscount(IEnumerable<(Guid orderItemId, decimal sum)> items, IOrder order, IDiscountType discountType, ICredentials credentials);

        void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials);

        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);

        void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials);

        /// <summary>
        /// Adds a button to the order edit screen; disposing the result removes it.
        /// </summary>
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback);

        ITerminal GetHostTerminal();

        /// <summary>
        /// Throws when no user has this PIN.
        /// </summary>
        ICredentials AuthenticateByPin(string pin);

        IReadOnlyList<IDiscountType> GetDiscountTypes();
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary>
        /// Runs the edit on the open order; false when no order is open.
        /// </summary>
        public static bool TryEditCurrentOrder(this IOperationService operations, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> edit)
        {
            try
            {
                operations.EditCurrentOrder(edit);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>
    /// Names the licence module of a plugin; only declared here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>
    /// Thrown when an order was changed by someone else since it was read.
    /// </summary>
    public class EntityModifiedException : Exception
    {
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message, string buttonText = null);

        /// <summary>
        /// Null when the dialog is cancelled.
        /// </summary>
        IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
    }
}

namespace Resto.Front.Api.Data.View
{
    public class ExtendedInputDialogSettings
    {
        public bool EnableCardSlider { get; set; }

        public string TabTitleBarcode { get; set; }
    }

    public interface IInputDialogResult
    {
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public CardInputDialogResult(string track2)
        {
            Track2 = track2;
        }

        public string Track2 { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Updated
    }

    public class EntityChangedEventArgs<TEntity>
    {
        public EntityChangedEventArgs(TEntity entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public TEntity Entity { get; }

        public EntityEventType EventType { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }

    public interface ITerminal
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed
    }

    public interface IOrder
    {
        Guid Id { get; }

        int Number { get; }

        OrderStatus Status { get; }

        IReadOnlyList<IOrderRootItem> Items { get; }

        IReadOnlyList<IDiscountItem> Discounts { get; }

        IReadOnlyList<IAppliedDiscount> AppliedDiscounts { get; }

        /// <summary>
        /// When the bill cheque was printed, or null.
        /// </summary>
        DateTime? BillTime { get; }

        Guid LastChangedTerminalId { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }

        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }

        decimal Price { get; }

        decimal Amount { get; }

        /// <summary>
        /// Price times amount less the item's discounts.
        /// </summary>
        decimal ResultSum { get; }
    }

    public interface IProduct
    {
        string DescriptionForeign { get; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }

        string Name { get; }

        bool Deleted { get; }

        bool IsActive { get; }

        bool CanApplyManually { get; }

        bool CanApplySelectively { get; }

        bool DiscountByFlexibleSum { get; }

        bool CanApplyByDiscountCard { get; }

        bool IsAutomatic { get; }

        bool CanApplyByCardNumber { get; }
    }

    /// <summary>
    /// A discount added to an order.
    /// </summary>
    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
    }

    /// <summary>
    /// What a discount of the order takes off, in all and per item.
    /// </summary>
    public interface IAppliedDiscount
    {
        IDiscountItem Discount { get; }

        decimal DiscountSum { get; }

        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }
}
