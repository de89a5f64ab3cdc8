/*
 * Defines the order, line item, option selection and waiter call shapes that OrderService
 * deserializes from the backend with Newtonsoft.Json. Most properties bind to snake_case keys
 * through JsonProperty. Those without an attribute, such as WaiterCall.Id, Status and Notes and
 * Order.Items, bind by property name, which Newtonsoft matches case-insensitively. OrderService
 * overwrites OrderType after every fetch and, for dine-in orders, fills Items with a separate
 * per-order request. Those two values therefore reflect the service's work rather than the list
 * response alone.
 */
using System;
using System.Collections.Generic;

namespace NotificationApp.Models
{
    public class Order
    {
        /// <summary>
        /// The JSON "id" binds to OrderId, and the service builds the item and status URLs from
        /// this value.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("id")]
        public int OrderId { get; set; }

        /// <summary>
        /// TableId is nullable while TableNumber is a plain int, so a missing table number reads as
        /// 0 rather than null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("table_id")]
        public int? TableId { get; set; }

        [Newtonsoft.Json.JsonProperty("table_number")]
        public int TableNumber { get; set; }

        [Newtonsoft.Json.JsonProperty("table_name")]
        public string? TableName { get; set; }

        [Newtonsoft.Json.JsonProperty("customer_name")]
        public string? CustomerName { get; set; }

        [Newtonsoft.Json.JsonProperty("notes")]
        public string? Notes { get; set; }

        [Newtonsoft.Json.JsonProperty("total_amount")]
        public decimal TotalAmount { get; set; }

        [Newtonsoft.Json.JsonProperty("status")]
        public string? Status { get; set; }

        /// <summary>
        /// Parsed from "created_at". The service's serializer settings convert it to UTC, so any
        /// local-time display needs its own conversion.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("created_at")]
        public DateTime OrderDate { get; set; }
        
        // Order type: "dine-in" or "pickup"
        [Newtonsoft.Json.JsonProperty("order_type")]
        public string OrderType { get; set; } = "dine-in";
        
        // For pickup orders
        [Newtonsoft.Json.JsonProperty("order_number")]
        public string? OrderNumber { get; set; }
        
        [Newtonsoft.Json.JsonProperty("customer_phone")]
        public string? CustomerPhone { get; set; }
        
        /// <summary>
        /// Carries no attribute. For dine-in orders OrderService replaces this list with the result
        /// of a separate item request.
        /// </summary>
        public List<OrderItem> Items { get; set; } = new List<OrderItem>();
    }

    public class OrderItem
    {
        [Newtonsoft.Json.JsonProperty("product_id")]
        public int ProductId { get; set; }

        [Newtonsoft.Json.JsonProperty("product_name")]
        public string? ProductName { get; set; }

        [Newtonsoft.Json.JsonProperty("quantity")]
        public int Quantity { get; set; }

        [Newtonsoft.Json.JsonProperty("price")]
        public decimal Price { get; set; }

        [Newtonsoft.Json.JsonProperty("image_url")]
        public string? ImageUrl { get; set; }

        /// <summary>
        /// A free-form string kept alongside the structured Selections list; nothing here relates
        /// the two.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("customizations")]
        public string? Customizations { get; set; }

        [Newtonsoft.Json.JsonProperty("notes")]
        public string? Notes { get; set; }

        [Newtonsoft.Json.JsonProperty("selections")]
        public List<OrderItemSelection> Selections { get; set; } = new List<OrderItemSelection>();
    }

    public class OrderItemSelection
    {
        [Newtonsoft.Json.JsonProperty("group_name")]
        public string? GroupName { get; set; }

        [Newtonsoft.Json.JsonProperty("option_label")]
        public string? OptionLabel { get; set; }

        [Newtonsoft.Json.JsonProperty("extra_price")]
        public decimal ExtraPrice { get; set; }
    }
    
    // Waiter Call Model (matches API response)
    public class WaiterCall
    {
        /// <summary>
        /// Binds to "id" by name through Newtonsoft's case-insensitive matching.
        /// </summary>
        public int Id { get; set; }
        
        [Newtonsoft.Json.JsonProperty("table_id")]
        public int TableId { get; set; }
        
        /// <summary>
        /// A string here but an int on Order, so table-number handling shared between the two types
        /// needs a conversion.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("table_number")]
        public string TableNumber { get; set; } = string.Empty;
        
        [Newtonsoft.Json.JsonProperty("table_name")]
        public string TableName { get; set; } = string.Empty;
        
        [Newtonsoft.Json.JsonProperty("establishment_id")]
        public int EstablishmentId { get; set; }
        
        /// <summary>
        /// Stays "pending" when the JSON has no status key.
        /// </summary>
        public string Status { get; set; } = "pending";
        
        public string Notes { get; set; } = string.Empty;
        
        /// <summary>
        /// Converted to UTC by the service's serializer settings. AcknowledgedAt stays null when
        /// the key is absent or null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("called_at")]
        public DateTime CalledAt { get; set; }
        
        [Newtonsoft.Json.JsonProperty("acknowledged_at")]
        public DateTime? AcknowledgedAt { get; set; }
    }
}
