using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Get.Front.Logus.DTOs;
using Get.Front.Logus.Handlers;

namespace Get.Front.Logus.DB
{
    /// <summary>
    /// Класс взаимодействия с CustomData.
    /// </summary>
    class CustomDataDb
    {
        private const string CustomDataCustomerName = "LogusUser";
        private const string CustomDataApiName = "LogusApi";

        /// <summary>
        /// Текущие данные для сохранения в CustomData в формате JSON.
        /// </summary>
        public static CustomDataOrder CurrentCustomData
        {
            get
            {
                // Guest data for all orders lives under the single key "LogusUser" as one JSON
                // object; every read deserializes it anew, so callers get a fresh copy that must
                // be written back to persist changes.
                var json = PluginContext.Operations.TryGetCustomData(CustomDataCustomerName);
                if (String.IsNullOrEmpty(json))
                    return null;
                return JsonConvert.DeserializeObject<CustomDataOrder>(json);
            }
        }

        /// <summary>
        /// Добавить или обновить заказ в CustomData.
        /// </summary>
        /// <param name="orderInfo">Информация о заказе</param>
        internal static void AddOrUpdate(OrderInfo orderInfo)
        {
            var data = CurrentCustomData;
            if (data == null)
            {
                data = new CustomDataOrder();
                data.OrdersInfo = new List<OrderInfo>();
            }
            
            // Looks up an existing entry with the same OrderId so that only one entry per order is
            // kept after the new one is added.
            var oldInfo = data.OrdersInfo.FirstOrDefault(x => x.OrderId == orderInfo.OrderId);
            if(orderInfo != null)
                data.OrdersInfo.Remove(oldInfo);
            
            data.OrdersInfo.Add(orderInfo);

            // The stored value is removed before being written again, so the key always holds the
            // whole serialized list, with no entry for the same order repeated.
            PluginContext.Operations.TryRemoveCustomData(CustomDataCustomerName);
            PluginContext.Operations.AddOrUpdateCustomData(CustomDataCustomerName, JsonConvert.SerializeObject(data));
        }
        
        /// <summary>
        /// Попытка записи данных в CustomData.
        /// </summary>
        /// <param name="orderInfo">Информация о заказе</param>
        internal static bool TryAddCustomData(OrderInfo orderInfo)
        {
            AddOrUpdate(orderInfo);
            // Success is judged by reading the stored data back after the write, not by the write
            // call itself.
            return Contains(orderInfo.OrderId);
        }

        /// <summary>
        /// Удалить данные из CustomData.
        /// </summary>
        /// <param name="orderInfo">Информация о заказе</param>
        internal static void Remove(OrderInfo orderInfo)
        {
            var data = CurrentCustomData;
            if (data == null)
                return;
            // Removes every entry for the order, including duplicates; an order with no entry
            // leaves the list unchanged but it is still rewritten.
            data.OrdersInfo.RemoveAll(info => info.OrderId == orderInfo.OrderId);

            PluginContext.Operations.TryRemoveCustomData(CustomDataCustomerName);
            PluginContext.Operations.AddOrUpdateCustomData(CustomDataCustomerName, JsonConvert.SerializeObject(data));
        }

        /// <summary>
        /// Удалить устаревшие СustomData.
        /// </summary>
        internal static void RemoveOldData()
        {
            // The stored list is replaced with only the entries whose order still exists on the
            // terminal and is in New status; orders that are missing or in any other status lose
            // their guest data.
            var data = CurrentCustomData;
            if (data == null)
                return;
            data.OrdersInfo = new List<OrderInfo>();
            // Reads the stored data a second time, so the loop walks the saved entries while
            // data.OrdersInfo collects the survivors.
            foreach (var order in CurrentCustomData.OrdersInfo)
            {
                var orderResto = PluginContext.Operations.TryGetOrderById(order.OrderId);
                if(orderResto != null && orderResto.Status == OrderStatus.New)
                    data.OrdersInfo.Add(order);
            }
            
            PluginContext.Operations.TryRemoveCustomData(CustomDataCustomerName);
            PluginContext.Operations.AddOrUpdateCustomData(CustomDataCustomerName, JsonConvert.SerializeObject(data));
        }

        /// <summary>
        /// Очистить CustomData.
        /// </summary>
        public static void Clear()
        {
            //чистим данные  о привязанных картах;
            PluginContext.Operations.TryRemoveCustomData(CustomDataCustomerName);
            //удаляем данные о авторизации
            PluginContext.Operations.TryRemoveCustomData(CustomDataApiName);
        }

        /// <summary>
        /// Содержит ли CustomData запись о заказе.
        /// </summary>
        /// <param name="orderId">Номер заказа</param>
        internal static bool Contains(Guid orderId)
        {
            // Returns false when nothing is stored, when the list is null or when it is empty;
            // each check reads and deserializes the stored JSON again.
            if (CurrentCustomData == null || CurrentCustomData.OrdersInfo == null || CurrentCustomData.OrdersInfo.Count == 0)
                return false;
            return CurrentCustomData?.OrdersInfo?.FirstOrDefault(i => i != null && i.OrderId == orderId) != null;
        }

        /// <summary>
        /// Попытка получить информацию о заказе из CustomData.
        /// </summary>
        /// <param name="orderId">Номер заказа</param>
        /// <param name="orderInfo">Информация о заказе</param>
        internal static bool TryGet(Guid orderId, out OrderInfo orderInfo)
        {
            orderInfo = null;
            // Contains runs first, so an order with no entry returns false and orderInfo stays
            // null.
            if (!Contains(orderId))
                return false;
            orderInfo = CurrentCustomData?.OrdersInfo?.FirstOrDefault(i => i != null && i.OrderId == orderId);
            return orderInfo != null;
        }
    }
}
