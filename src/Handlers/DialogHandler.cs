using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Get.Front.Logus.Api;
using Get.Front.Logus.DB;
using Get.Front.Logus.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Get.Front.Logus.Handlers
{
    public class DialogHandler
    {
        private const string _source = "[DialogHandler]";
        
        /// <summary>
        /// Search client in Logus.
        /// <para>Method for show a dialog to search client in Logus.</para>
        /// </summary>
        /// <param name="tuple"> Tuple of order, operation service, view manager.</param>
        public static void SearchClient((IOrder order, IOperationService operationService, IViewManager vm) tuple)
        {
            try
            {
                SearchClientDialog(tuple).Wait();
            }
            catch (Exception e)
            {
                LogHandler.ErrorLog(_source, e);
                LogHandler.FullErrorLog(_source, e);
            }
        }
        
        /// <summary>
        /// Search client dialog.
        /// <para> Method displays a dialog to search for the client in Logus and show result.</para>
        /// </summary>
        /// <param name="tuple"> Tuple of order, operation service, view manager.</param>
        private static async Task SearchClientDialog((IOrder order, IOperationService operationService, IViewManager vm) tuple)
        {
            var settings = new ExtendedInputDialogSettings {EnableCardSlider = true, TabTitleBarcode = "Отсканируйте карту гостя"};
            var cardInput = tuple.vm.ShowExtendedInputDialog(LogusPlugin.Sender,"Введите номер телефона гостя или отсканируйте карту", settings) as CardInputDialogResult;
            // The search runs only when a card track was read; a typed phone number leaves Track2
            // empty, so nothing is looked up and the order gets no guest.
            var guestReservation = cardInput != null && !string.IsNullOrEmpty(cardInput.Track2) ? await SearchClient(tuple.vm, cardInput.Track2) : null;
            var guestAdded = false;
            // Passing the reservation's own Transactions as the out argument replaces that list
            // with the single matching package transaction, or with an empty list when there is no
            // match.
            if (guestReservation != null && CanBeApplyDiscount(tuple, guestReservation, out guestReservation.Transactions))
            {
                var orderInfo = new DTOs.OrderInfo
                {
                    OrderId = tuple.order.Id,
                    DiscountSum = 0,
                    RoomCode = guestReservation.CurrentTimeline?.RoomCode
                               ?? "Not found information about RoomCode in CurrentTimeline. CurrentTimeline return null."
                };

                // Only after the custom data is stored does the order count as linked to a guest;
                // the discount step below relies on this record.
                guestAdded = CustomDataDb.TryAddCustomData(orderInfo);
            }

            // A cancelled dialog, a guest not found and a missing package all end here and are
            // logged as one failure.
            if (!guestAdded)
            {
                LogHandler.ErrorLog(
                    $"Failed to add guest to order {tuple.order.Number} (id: {tuple.order.Id}).");
                return;
            }

            // The popup text tells staff whether the All Inclusive discount was applied or only
            // the guest was linked.
            if (OrderHandler.ApplyDiscountForOrderItems(tuple))
                tuple.vm.ShowOkPopup(LogusPlugin.Sender, "Гость успешно привязан к заказу и применена скидка для All Inclusive.", null);
            else
                tuple.vm.ShowOkPopup(LogusPlugin.Sender, "Гость успешно привязан к заказу.", null);

            LogHandler.InfoLog($"Guest successfully added to order {tuple.order.Number} (id: {tuple.order.Id}).");
            PluginContext.Operations.AddNotificationMessage(
                $"Гость успешно привязан к заказу {tuple.order.Number}!", LogusPlugin.Sender);
        }
        
        /// <summary>
        /// Search in Logus to client by card number.
        /// </summary>
        /// <param name="vm"> View Manager.</param>
        /// <param name="cardNumber"> Card number of client.</param>
        /// <returns> <see cref="DTOs.Reservation"/> Return reservation of client. </returns>
        private static async Task<DTOs.Reservation> SearchClient(IViewManager vm, string cardNumber)
        {
            try
            {
                var guest = await LogusPlugin.ApiClient.GetFolio(cardNumber, vm);
                // Only the first folio of the card is used to look up the reservation.
                var reservation = guest?.Folios != null && guest.Folios.Count > 0
                    ? await LogusPlugin.ApiClient.GetGuestReservation(guest.Folios.FirstOrDefault().FolioNo, vm)
                    : null;
                // A reservation with no transactions is treated as not found, because the package
                // check needs at least one transaction.
                if (reservation?.Transactions == null || (reservation != null && reservation.Transactions.Count == 0))
                {
                    vm.ShowOkPopup(LogusPlugin.Sender, "Не удалось найти гостя по номеру карты.", null);
                    PluginContext.Log.Error($"Could not find guest by card number {cardNumber}.");
                    return null;
                }

                return reservation;
            }
            catch (System.Net.WebException){return null;}
        }
        
        /// <summary>
        /// Can be apply discount for client in order.
        /// </summary>
        /// <param name="tuple">Tuple of an order, an operation service and an view manager.</param>
        /// <param name="guestReservation">Reservation with client.</param>
        /// <param name="transactions">Output parameter. Transaction client into the list type <see cref="DTOs.Transaction"/>.</param>
        private static bool CanBeApplyDiscount((IOrder order, IOperationService operationService, IViewManager vm) tuple, DTOs.Reservation guestReservation, out List<DTOs.Transaction> transactions)
        {
            // The all-inclusive package counts only when the reservation status is "IN"; the
            // one-time service is checked whatever the status.
            var transaction = guestReservation.Status == "IN"
                ? guestReservation?.Transactions?.FirstOrDefault(t => t.TransactionCode.Code == LogusPlugin.AllInCode)
                : null;
            // A one-time service counts only when it is scheduled for today or a later day,
            // compared by date without the time.
            var oneTransaction =
                guestReservation?.Transactions?.FirstOrDefault(t =>
                    t.TransactionCode.Code == LogusPlugin.OneTimeServiceCode 
                    && t.ScheduledDate.Date >= DateTime.Now.Date);

            if (transaction == null && oneTransaction == null)
            {
                transactions = new List<DTOs.Transaction>();
                PluginContext.Log.Warn($"The guest does not have an All inclusive meal package. Order {tuple.order.Number} (id: {tuple.order.Id}).");
                tuple.vm.ShowOkPopup(LogusPlugin.Sender, "Данная карта не участвует в прорамме All inclusive.", null);
                return false;
            }

            // When both kinds match, the all-inclusive transaction wins, so the list always holds
            // exactly one item.
            transactions = transaction == null ? new List<DTOs.Transaction> { oneTransaction } : new List<DTOs.Transaction> { transaction };
            return true;
        }
    }
}
