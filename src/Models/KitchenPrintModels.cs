/*
 * Newtonsoft.Json data shapes for a kitchen print-job feed. A response carries optional printer
 * address details and a list of jobs; each job wraps a ticket payload, and each payload holds
 * items with their option selections. JsonProperty attributes bind the snake_case keys to these
 * properties. Lists and non-nullable strings start with non-null values, so code reading a job has
 * something to work with when a key is absent from the JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NotificationApp.Models
{
    public class KitchenPrintItem
    {
        [JsonProperty("quantity")]
        public int Quantity { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("notes")]
        public string? Notes { get; set; }

        /// <summary>
        /// Starts as an empty list, so an item whose JSON omits "selections" still has a list to
        /// enumerate.
        /// </summary>
        [JsonProperty("selections")]
        public List<KitchenPrintSelection> Selections { get; set; } = new();
    }

    public class KitchenPrintSelection
    {
        [JsonProperty("group_name")]
        public string GroupName { get; set; } = string.Empty;

        [JsonProperty("option_label")]
        public string OptionLabel { get; set; } = string.Empty;

        /// <summary>
        /// Held as decimal, so summing add-on prices avoids binary floating-point rounding.
        /// </summary>
        [JsonProperty("extra_price")]
        public decimal ExtraPrice { get; set; }
    }

    public class KitchenTicketPayload
    {
        /// <summary>
        /// SourceId appears on both the job and its payload, and nothing here keeps the two values
        /// equal.
        /// </summary>
        [JsonProperty("source_id")]
        public int SourceId { get; set; }

        [JsonProperty("order_number")]
        public string? OrderNumber { get; set; }

        [JsonProperty("table_label")]
        public string? TableLabel { get; set; }

        [JsonProperty("order_type")]
        public string? OrderType { get; set; }

        [JsonProperty("customer_name")]
        public string? CustomerName { get; set; }

        [JsonProperty("customer_phone")]
        public string? CustomerPhone { get; set; }

        /// <summary>
        /// PickupTime and CreatedAt are kept as strings, so no DateTime parsing or time-zone
        /// conversion touches them.
        /// </summary>
        [JsonProperty("pickup_time")]
        public string? PickupTime { get; set; }

        [JsonProperty("source_type")]
        public string SourceType { get; set; } = string.Empty;

        [JsonProperty("created_at")]
        public string? CreatedAt { get; set; }

        [JsonProperty("items")]
        public List<KitchenPrintItem> Items { get; set; } = new();
    }

    public class KitchenPrintJob
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("source_id")]
        public int SourceId { get; set; }

        /// <summary>
        /// Defaults to an empty payload when the job JSON has no "payload" key.
        /// </summary>
        [JsonProperty("payload")]
        public KitchenTicketPayload Payload { get; set; } = new();

        [JsonProperty("attempts")]
        public int Attempts { get; set; }

        [JsonProperty("created_at")]
        public string? CreatedAt { get; set; }

        [JsonProperty("source_type")]
        public string SourceType { get; set; } = string.Empty;
    }

    public class KitchenPrinterInfo
    {
        [JsonProperty("ip")]
        public string? Ip { get; set; }

        /// <summary>
        /// Port falls back to 9100 when the JSON has no "port" key. Ip has no default, so a missing
        /// address reads as null.
        /// </summary>
        [JsonProperty("port")]
        public int Port { get; set; } = 9100;
    }

    public class KitchenPrintJobsResponse
    {
        /// <summary>
        /// Nullable, since a response may carry jobs without a printer block.
        /// </summary>
        [JsonProperty("printer")]
        public KitchenPrinterInfo? Printer { get; set; }

        [JsonProperty("jobs")]
        public List<KitchenPrintJob> Jobs { get; set; } = new();
    }
}
