/*
 * JSON shapes for a reservation: its status, a list of transactions each with a code and scheduled
 * date, and a current timeline with room code and date range. Newtonsoft maps each field by the
 * exact property name given in its attribute.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Get.Front.Logus.DTOs
{
    public class Reservation
    {
        [JsonProperty("Transactions")]
        public List<Transaction> Transactions;

        [JsonProperty("Status")]
        public string Status;

        [JsonProperty("CurrentTimeline")]
        public CurrentTimeline CurrentTimeline;
    }

    public class Transaction
    {
        [JsonProperty("TransactionCode")]
        public TransactionCode TransactionCode;

        [JsonProperty("ScheduledDate")]
        public DateTime ScheduledDate;
    }

    public class TransactionCode
    {
        [JsonProperty("Code")]
        public string Code;
    }

    public class CurrentTimeline
    {
        [JsonProperty("RoomCode")]
        public string RoomCode;

        [JsonProperty("DateRange")]
        public DateRange DateRange;
    }

    /// <summary>
    /// Bounds of the current timeline, both read as DateTime values.
    /// </summary>
    public class DateRange
    {
        [JsonProperty("DateTimeFrom")]
        public DateTime DateTimeFrom;

        [JsonProperty("DateTimeTo")]
        public DateTime DateTimeTo;
    }
}
