/*
 * Applies a flexible-sum discount of the plugin's discount type to orders that have a CustomDataDb
 * record and contain product items whose foreign description carries the configured trigger code,
 * and writes the stored room code into the order's external data. The entry points share one path:
 * TryGetDiscountItem collects trigger items, and DiscountAlreadyExist skips the work when the
 * stored sum still matches. TryApplyDiscount then computes per-item sums through
 * GetResultDiscountItems, replaces or adds the discount, and saves the new sum back to
 * CustomDataDb. CustomDataDb is shared state: it gates entry and remembers the last applied sum.
 * EntityModifiedException leads to a two-second wait, an order re-read and a retry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

using Newtonsoft.Json;
using System.Text.RegularExpressions;

using Get.Front.Logus.DTOs;
using Get.Front.Logus.DB;
using Get.Front.Logus.Properties;
using System.Threading;
namespace Get.Front.Logus.Handlers
{
    /// <summary>
    /// Static helpers only. The class keeps no state beyond the log prefix and relies on
    /// CustomDataDb and LogusPlugin.
    /// </summary>
    internal class OrderHandler
    {
        /// <summary>
        /// Prefix passed to the error log calls in this class.
        /// </summary>
        private const string _source = "[OrderHandler]";
       
        /// <summary>
        /// Entry point that takes the payment-screen navigation tuple. Unlike the item overloads,
        /// it reports the outcome to the user with a popup and an operation message, and it
        /// swallows every exception after logging it.
        /// </summary>
        internal static void ApplyDiscountForOrder((IOrder order, IPointOfSale pointOfSale, IOperationService op, IViewManager view, INavigatingToPaymentScreenOperationContext context) tuple)
        {
            try
            {
                // Orders without a CustomDataDb record are left untouched here; this path removes
                // no discount.
                if (!CustomDataDb.Contains(tuple.order.Id))
                    return;

                if (!TryGetDiscountItem(tuple.order.Items, out List<(Guid, decimal)> discountItems))
                {
                    // The user is told that no positions can take the discount, and a warning is
                    // logged.
                    LogHandler.WarnLog($"No items for apply discoount in order {tuple.order.Number} (id: {tuple.order.Id}).");
                    tuple.view.ShowOkPopup(LogusPlugin.Sender, "Нет позиций, к которым можно применить скидку.");
                    return;
                }

                // Returning silently keeps the success popup from repeating on later calls for an
                // order that is already discounted.
                if (DiscountAlreadyExist(tuple.order, discountItems))
                    return;

                // The success popup shows when applying succeeds, selectively or not as the
                // settings say; otherwise the failure popup shows.
                if (TryApplyDiscount((tuple.order, tuple.op, tuple.view), discountItems))
                {
                    tuple.view.ShowOkPopup(LogusPlugin.Sender, $"Скидка успешно применена к заказу {tuple.order.Number}");
                    tuple.op.AddNotificationMessage($"Скидка успешно применена к заказу {tuple.order.Number}", LogusPlugin.Sender);
                }
                else
                {
                    tuple.view.ShowOkPopup(LogusPlugin.Sender, $"Не удалось применить скидку к заказу {tuple.order.Number}");
                    tuple.op.AddErrorMessage($"Не удалось применить скидку к заказу {tuple.order.Number}", LogusPlugin.Sender);
                }
            }
            catch (Exception ex)
            {
                // The inner exception, when present, is logged briefly, and the whole exception is
                // then logged in full.
                LogHandler.ErrorLog(_source, ex.InnerException ?? ex);
                LogHandler.FullErrorLog(_source, ex);
            }
        }

        /// <summary>
        /// Overload without an operation service. It opens an edit session through
        /// TryEditCurrentOrder and returns false on any failure.
        /// </summary>
        internal static bool ApplyDiscountForOrderItems(IOrder order)
        {
            try
            {
                if (!CustomDataDb.Contains(order.Id))
                {
                    // When the order has no record, any discount of the plugin's type is removed
                    // so it does not outlive the record.
                    PluginContext.Operations.TryEditCurrentOrder(RemoveDiscount);
                    return false;
                }

                if (!TryGetDiscountItem(order.Items, out List<(Guid, decimal)> discountItems) || DiscountAlreadyExist(order, discountItems))
                    return false;

                var applyDiscountResult = false;
                // The lambda gets the editable order, service and view, and its result comes out
                // through the captured local. That local stays false if the callback never runs.
                PluginContext.Operations.TryEditCurrentOrder((x) => { applyDiscountResult = TryApplyDiscount(x, discountItems); });

                return applyDiscountResult;
            }
            catch (JsonReaderException ex)
            {
                // Malformed JSON in a product description reaches here from TryGetDiscountItem. It
                // is reported as an error asking the user to fix the dish description.
                PluginContext.Operations.AddErrorMessage("Не удалось считать описание блюда. Исправьте описание в карточке блюда и попробуйте еще раз.", LogusPlugin.Sender);
                LogHandler.ErrorLog(_source, ex.InnerException ?? ex);
                LogHandler.FullErrorLog(_source, ex);
                return false;
            }
            catch (Exception ex)
            {
                LogHandler.ErrorLog(_source, ex.InnerException ?? ex);
                LogHandler.FullErrorLog(_source, ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes only the first discount whose type matches the plugin's discount type. An order
        /// without one is left as it is.
        /// </summary>
        private static void RemoveDiscount((IOrder order, IOperationService op, IViewManager view) tuple)
        {
            try
            {
                var appliedDiscount = tuple.order.Discounts.FirstOrDefault(d =>
                    d.DiscountType.Id == LogusPlugin.DiscountType.Id);
                if (appliedDiscount == null)
                    return;

                tuple.op.DeleteDiscount(appliedDiscount, tuple.order, LogusPlugin.Credentials);
            }
            catch (NotSupportedException ex)
            {
                LogHandler.ErrorLog(_source, ex.InnerException ?? ex);
                LogHandler.FullErrorLog(_source, ex);
            }
        }

        /// <summary>
        /// Overload for callers that already hold an edit session. Unlike the IOrder overload, it
        /// does not check CustomDataDb first.
        /// </summary>
        internal static bool ApplyDiscountForOrderItems((IOrder order, IOperationService op, IViewManager view) tuple)
        {
            try
            {
                if (!TryGetDiscountItem(tuple.order.Items, out List<(Guid, decimal)> discountItems) || DiscountAlreadyExist(tuple.order, discountItems))
                    return false;

                return TryApplyDiscount(tuple, discountItems);
            }
            catch (JsonReaderException ex)
            {
                PluginContext.Operations.AddErrorMessage("Не удалось считать описание блюда. Исправьте описание в карточке блюда и попробуйте еще раз.", LogusPlugin.Sender);
                LogHandler.ErrorLog(_source, ex.InnerException ?? ex);
                LogHandler.FullErrorLog(_source, ex);
                return false;
            }
            catch (Exception ex)
            {
                LogHandler.ErrorLog(_source, ex.InnerException ?? ex);
                LogHandler.FullErrorLog(_source, ex);
                return false;
            }
        }

        /// <summary>
        /// Scans non-deleted IOrderProductItem entries; other root item kinds are skipped. Each
        /// match is returned as its item id with price times amount, so price 250 and amount 2 give
        /// 500. Returns false when nothing matches.
        /// </summary>
        internal static bool TryGetDiscountItem(IReadOnlyList<IOrderRootItem> orderProductItems, out List<(Guid, decimal)> discountItems)
        {
            discountItems = new List<(Guid, decimal)>();
            foreach (var item in orderProductItems)
            {
                if (item is IOrderProductItem orderProduct)
                {
                    if (item.Deleted)
                        continue;

                    // Newlines and spaces are stripped from the description before matching, so
                    // the pattern contains none. Each dot around code matches any single
                    // character, such as a quote, and IgnoreCase lets the text match in any letter
                    // case.
                    string pattern = @"\{(.code.):""" + Settings.Default.AllInCode + @"""\}";
                    Match jsonContent = Regex.Match(orderProduct.Product.DescriptionForeign.Replace("\n", string.Empty).Replace(" ", string.Empty), pattern, RegexOptions.IgnoreCase);
                    if (string.IsNullOrEmpty(jsonContent.Value) || jsonContent.Value == "{}")
                        continue;

                    // The regex hit is parsed as JSON, and its Code is compared with
                    // LogusPlugin.AllInCode by ordinal, case-sensitive string inequality. A match
                    // found only through IgnoreCase is therefore dropped unless the letter cases
                    // agree.
                    TriggerDescription triggerDescription = JsonConvert.DeserializeObject<TriggerDescription>(jsonContent.Value);
                    if (triggerDescription.Code != LogusPlugin.AllInCode)
                        continue;

                    discountItems.Add((item.Id, orderProduct.Price * orderProduct.Amount));
                }
            }

            return discountItems.Count > 0;
        }

        /// <summary>
        /// Returns true once the discount is in place and the CustomDataDb record is updated.
        /// Returns false when a bill is already printed or the computed sum is zero.
        /// </summary>
        private static bool TryApplyDiscount((IOrder order, IOperationService op, IViewManager view) tuple, List<(Guid, decimal)> discountItems)
        {
            try
            {
                // A set BillTime means a bill cheque has been printed, as the warning states, and
                // the discount is refused until it is cancelled.
                if (tuple.order.BillTime.HasValue)
                {
                    LogHandler.WarnLog($"The discount cannot be applied after printing the bill cheque. Order {tuple.order.Number} (id: {tuple.order.Id}).");
                    tuple.view.ShowOkPopup(LogusPlugin.Sender, "Нельзя применить скидку после печати пречека. Отмените пречек, чтобы применилась скидка.");
                    return false;
                }

                // Read from the order as passed in, before the re-read below. It decides later
                // whether a new discount must be added.
                var appliedDiscount = tuple.order.Discounts.FirstOrDefault(d => 
                    d.DiscountType.Id == LogusPlugin.DiscountType.Id);
                // discountSum is the raw price total that gets stored. resultDiscountSum is the
                // per-item amount from GetResultDiscountItems, and the two can differ.
                decimal discountSum = discountItems.Select(i => i.Item2).Sum();

                List<(Guid, decimal)> resultDiscountItems = GetResultDiscountItems(tuple.order, discountItems);
                decimal resultDiscountSum = resultDiscountItems.Select(i => i.Item2).Sum();
                if (resultDiscountSum == decimal.Zero)
                    return false;

                // Re-read so that AppliedDiscounts reflects the current order rather than the
                // caller's snapshot.
                tuple.order = PluginContext.Operations.GetOrderById(tuple.order.Id);
                bool isEqualsDiscountSum = tuple.order.AppliedDiscounts.Where(d =>
                    d.Discount.DiscountType.Id == LogusPlugin.DiscountType.Id)
                    .Sum(s => s.DiscountSum) == resultDiscountSum;

                // Without the selective setting, an existing discount whose applied total differs
                // is deleted and the order re-read, so the add below recreates it. For example, an
                // applied 300 against a new result of 500 means delete, then add 500.
                if (!Settings.Default.SetSelectiveDiscount && appliedDiscount != null && !isEqualsDiscountSum)
                {
                    tuple.op.DeleteDiscount(appliedDiscount, tuple.order, LogusPlugin.Credentials);
                    tuple.order = PluginContext.Operations.GetOrderById(tuple.order.Id);
                    appliedDiscount = null;
                }

                // With the selective setting on, an existing discount is kept and only its item
                // split changes below.
                if (appliedDiscount == null)
                {
                    tuple.op.AddFlexibleSumDiscount(resultDiscountSum, LogusPlugin.DiscountType, tuple.order, LogusPlugin.Credentials);
                }

                if (Settings.Default.SetSelectiveDiscount)
                {
                    tuple.order = PluginContext.Operations.GetOrderById(tuple.order.Id);
                    // Limits the discount to the item ids and sums from GetResultDiscountItems, on
                    // a freshly re-read order.
                    tuple.op.ChangeSelectiveDiscount(resultDiscountItems, tuple.order, LogusPlugin.DiscountType, LogusPlugin.Credentials);
                }

                // The existing record supplies RoomCode, which is carried over unchanged while
                // DiscountSum is replaced by the raw total.
                CustomDataDb.TryGet(tuple.order.Id, out OrderInfo orderInfo);

                CustomDataDb.AddOrUpdate(new OrderInfo()
                {
                    OrderId = tuple.order.Id,
                    DiscountSum = discountSum,
                    RoomCode = orderInfo.RoomCode
                });

                return true;
            }
            catch (EntityModifiedException ex)
            {
                LogHandler.ErrorLog(_source, ex.InnerException ?? ex);
                LogHandler.FullErrorLog(_source, ex);
                Thread.Sleep(2000);
                tuple.order = PluginContext.Operations.GetOrderById(tuple.order.Id);
                return TryApplyDiscount(tuple, discountItems);
            }
        }

        /// <summary>
        /// Builds per-item discount sums for trigger items that are still present and not deleted.
        /// Each sum combines the part the plugin's discount already takes off with the item's
        /// ResultSum, falling back to whichever one is non-zero.
        /// </summary>
        private static List<(Guid, decimal)> GetResultDiscountItems(IOrder order, List<(Guid, decimal)> discountItems)
        {
            var items = new List<(Guid, decimal)>();

            var orderItems = order.Items
                .OfType<IOrderProductItem>()
                .Where(i => !i.Deleted).ToList();

            var appliedDiscount = order.AppliedDiscounts.FirstOrDefault(x => x.Discount.DiscountType.Id == LogusPlugin.DiscountType.Id);

            foreach (var discItem in discountItems)
            {
                var orderItem = orderItems.FirstOrDefault(i => i.Id == discItem.Item1);
                if (orderItem != null)
                {
                    decimal itemDiscountSum = decimal.Zero;
                    bool isAppliedDiscount = appliedDiscount != null && appliedDiscount.DiscountSumByOrderItemId.TryGetValue(orderItem.Id, out itemDiscountSum);
                    // Discounted 300 with ResultSum 200 gives 500, and discounted 300 with
                    // ResultSum 0 gives 300. No entry, or a discounted part of 0, gives ResultSum,
                    // say 500. Items that end at 0 are skipped.
                    itemDiscountSum = isAppliedDiscount && itemDiscountSum != decimal.Zero && orderItem.ResultSum != decimal.Zero ? itemDiscountSum + orderItem.ResultSum :
                        isAppliedDiscount && itemDiscountSum != decimal.Zero ? itemDiscountSum : orderItem.ResultSum;
                    if (itemDiscountSum == decimal.Zero)
                        continue;

                    items.Add((orderItem.Id, itemDiscountSum));
                }
            }

            return items;
        }

        /// <summary>
        /// True when a discount of the plugin's type is on the order and the current raw total
        /// equals the stored DiscountSum. A stored 500 with items still at 500 means nothing to do,
        /// while a new item raising the total to 750 forces a reapply.
        /// </summary>
        private static bool DiscountAlreadyExist(IOrder order, List<(Guid, decimal)> discountItems)
        {
            var orderInfo = CustomDataDb.CurrentCustomData.OrdersInfo.FirstOrDefault(i => i.OrderId == order.Id);

            var appliedDiscount = order.Discounts.FirstOrDefault(d =>
                d.DiscountType.Id == LogusPlugin.DiscountType.Id);
            decimal discountSum = discountItems.Select(i => i.Item2).Sum();

            return appliedDiscount != null && discountSum == orderInfo.DiscountSum;
        }

        /// <summary>
        /// Writes the stored RoomCode under LogusPlugin.OlapExternalKey when the order has both a
        /// CustomDataDb record and an applied discount of the plugin's type. Otherwise the key is
        /// deleted, so the external data follows the discount.
        /// </summary>
        internal static void AddPublicExternalData((IOrder order, IPointOfSale pointOfSale, IOperationService op, IViewManager view, INavigatingToPaymentScreenOperationContext context) tuple)
        {
            try
            {
                if (!CustomDataDb.TryGet(tuple.order.Id, out OrderInfo orderInfo))
                {
                    tuple.op.DeleteOrderExternalData(LogusPlugin.OlapExternalKey, tuple.order, LogusPlugin.Credentials);
                    return;
                }

                var appliedDiscount = tuple.order.AppliedDiscounts.FirstOrDefault(d =>
                    d.Discount.DiscountType.Id == LogusPlugin.DiscountType.Id);
                if (appliedDiscount == null)
                {
                    tuple.op.DeleteOrderExternalData(LogusPlugin.OlapExternalKey, tuple.order, LogusPlugin.Credentials);
                    return;
                }

                tuple.op.AddOrderExternalData(LogusPlugin.OlapExternalKey, orderInfo.RoomCode, true, tuple.order, LogusPlugin.Credentials);
            }
            catch (EntityModifiedException ex)
            {
                // Same wait, re-read and retry as in TryApplyDiscount.
                LogHandler.ErrorLog(_source, ex.InnerException ?? ex);
                LogHandler.FullErrorLog(_source, ex);
                Thread.Sleep(2000);
                tuple.order = PluginContext.Operations.GetOrderById(tuple.order.Id);
                AddPublicExternalData(tuple);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and shown as an error message asking the user to
                // contact technical support.
                PluginContext.Operations.AddErrorMessage($"Не удалось сохранить информацию о заказе {tuple.order.Number} и гостем с пакетом \"ALL IN\"! Обратитесь в техническую поддержку.", LogusPlugin.Sender);
                LogHandler.ErrorLog(_source, ex.InnerException ?? ex);
                LogHandler.FullErrorLog(_source, ex);
            }
        }
    }
}
