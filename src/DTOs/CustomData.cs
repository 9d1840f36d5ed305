/*
 * JSON-mapped records kept per order and per guest. OrderHandler stores OrderInfo entries, looks
 * them up by OrderId and compares their DiscountSum.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Get.Front.Logus.DTOs
{
    public class CustomDataOrder
    {
        [JsonProperty("OrdersIds")]
        public List<OrderInfo> OrdersInfo;
    }

    public class OrderInfo
    {
        [JsonProperty("OrderId")]
        public Guid OrderId;

        /// <summary>
        /// Total of price times amount over the trigger items when the discount was last applied.
        /// It is compared with a fresh total to skip reapplying.
        /// </summary>
        [JsonProperty("DiscountSum")]
        public decimal DiscountSum;

        [JsonProperty("RoomCode")]
        public string RoomCode;
    }

    public class Guest
    {
        [JsonProperty("Folios")]
        public List<Folio> Folios;
    }

    public class Folio
    {
        [JsonProperty("FolioNo")]
        public string FolioNo;
    }

    internal class CustomDataGuest
    {
        [JsonProperty("OrdersIds")]
        public List<GuestInfo> GuestsInfo;
    }

    public class GuestInfo
    {
        [JsonProperty("Products")]
        public Dictionary<Guid, int?> Products;
    }
}
