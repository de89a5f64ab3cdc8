/*
 * Wraps the ordering backend's HTTP API for a notification client. It fetches dine-in orders,
 * pickup orders and pending waiter calls, sends status changes back, validates an establishment
 * key and downloads product images. Every call except the per-order item fetch and the image
 * download runs through ExecuteWithRetryAsync, which makes up to three attempts with growing
 * delays. That method keeps the shared connection flag and raises ConnectionStatusChanged only
 * when the flag changes. The fetch and update methods read the key stored by SetEstablishmentKey,
 * so it should be set before they run; with no key set, the list URLs go out without one.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using NotificationApp.Models;
using Newtonsoft.Json;
using System.Threading;

namespace NotificationApp.Services
{
    public class OrderService : IDisposable
    {
        /// <summary>
        /// One HttpClient with a 30-second timeout is reused by every request and released by
        /// Dispose.
        /// </summary>
        private readonly HttpClient httpClient;
        private readonly string apiBaseUrl;
        /// <summary>
        /// Stays empty until SetEstablishmentKey runs. Each attempt reads the field inside its
        /// lambda, so a key set between retries applies to the next attempt.
        /// </summary>
        private string currentEstablishmentKey = string.Empty;
        /// <summary>
        /// Starts true, so the first successful call raises no event. Only a call that exhausts
        /// every attempt sets it false.
        /// </summary>
        private bool _isConnected = true;
        private bool _disposed;
        
        // Configuration constants
        private const int MAX_RETRIES = 3;
        /// <summary>
        /// The delay doubles per failed attempt: 500 ms after the first, 1000 ms after the second,
        /// and no wait after the third.
        /// </summary>
        private const int BASE_DELAY_MS = 500;
        
        // Configure JsonConvert to keep dates in UTC
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };
        
        /// <summary>
        /// Raised with false when a call exhausts its retries, and with true on the next success
        /// after that.
        /// </summary>
        public event EventHandler<bool>? ConnectionStatusChanged;
        public bool IsConnected => _isConnected;
        
        public OrderService()
        {
            // Force TLS 1.2 and 1.3 for HTTPS compatibility
            System.Net.ServicePointManager.SecurityProtocol = 
                System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
            
            httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30);
            
            // Get API base URL from the application settings
            apiBaseUrl = System.Configuration.ConfigurationManager.AppSettings["ApiBaseUrl"] 
                         ?? "https://api.orders-backend.example/api";
        }
        
        /// <summary>
        /// Execute an HTTP operation with retry logic and exponential backoff
        /// </summary>
        private async Task<T> ExecuteWithRetryAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken = default)
        {
            // Keeps the most recent timeout or HTTP failure so it can be rethrown after the final
            // attempt, letting the caller see the real cause.
            Exception? lastException = null;
            
            for (int attempt = 0; attempt < MAX_RETRIES; attempt++)
            {
                // Only two failures are retried: a TaskCanceledException raised while the caller's
                // token is not cancelled (the client timeout), and an HttpRequestException, which
                // EnsureSuccessStatusCode throws for non-2xx replies. Caller cancellation rethrows
                // at once. Any other exception, such as a JSON parse error, escapes on the first
                // attempt without changing the connection flag.
                try
                {
                    // Stops a new attempt from starting if cancellation arrived during the
                    // previous one.
                    cancellationToken.ThrowIfCancellationRequested();
                    var result = await operation();
                    
                    // Success - update connection status if it was disconnected
                    if (!_isConnected)
                    {
                        _isConnected = true;
                        ConnectionStatusChanged?.Invoke(this, true);
                    }
                    
                    return result;
                }
                catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // Timeout occurred
                    lastException = ex;
                }
                catch (OperationCanceledException)
                {
                    // User cancelled - propagate immediately
                    throw;
                }
                catch (HttpRequestException ex)
                {
                    lastException = ex;
                }
                
                // Don't wait after the last attempt
                if (attempt < MAX_RETRIES - 1)
                {
                    // Math.Pow(2, attempt) gives 1 and then 2, so the delays are 500 ms and then
                    // 1000 ms.
                    int delayMs = BASE_DELAY_MS * (int)Math.Pow(2, attempt);
                    // The delay honours the token, so cancelling during backoff throws out of the
                    // method and leaves the connection flag unchanged.
                    await Task.Delay(delayMs, cancellationToken);
                }
            }
            
            // All retries failed - update connection status
            if (_isConnected)
            {
                // Only the change from connected to disconnected raises the event, so repeated
                // failures do not repeat the notification.
                _isConnected = false;
                ConnectionStatusChanged?.Invoke(this, false);
            }
            
            throw lastException ?? new Exception("All retry attempts failed");
        }
        
        public void SetEstablishmentKey(string key)
        {
            currentEstablishmentKey = key;
        }
        
        public async Task<EstablishmentValidationResult?> ValidateEstablishmentKey(string key)
        {
            try
            {
                // A non-2xx reply returns null without a retry, because no exception is thrown.
                // Network failures are retried, and any exception left afterwards also becomes
                // null. Null therefore covers both a rejected key and an unreachable server.
                return await ExecuteWithRetryAsync(async () =>
                {
                    // Sends the key parameter as "apiKey" in the body and does not store it;
                    // SetEstablishmentKey is separate.
                    var content = new StringContent(JsonConvert.SerializeObject(new { apiKey = key }), Encoding.UTF8, "application/json");
                    // No cancellation token is passed here, so only the 30-second client timeout
                    // bounds the request.
                    var response = await httpClient.PostAsync($"{apiBaseUrl}/auth/validate-establishment-key", content);
                    if (response.IsSuccessStatusCode)
                    {
                        var result = await response.Content.ReadAsStringAsync();
                        return JsonConvert.DeserializeObject<EstablishmentValidationResult>(result, JsonSettings);
                    }
                    return null;
                });
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        public async Task<List<Order>> GetDineInOrders(CancellationToken cancellationToken = default)
        {
            // Unlike the pickup and waiter-call fetches, this method has no catch, so failures
            // reach the caller once the retries run out.
            return await ExecuteWithRetryAsync(async () =>
            {
                var endpoint = $"{apiBaseUrl}/public/orders-list";
                // The key is URL-encoded into the query string only when one is set; otherwise the
                // request carries no key.
                if (!string.IsNullOrEmpty(currentEstablishmentKey))
                {
                    endpoint += $"?establishment_key={HttpUtility.UrlEncode(currentEstablishmentKey)}";
                }
                
                var response = await httpClient.GetAsync(endpoint, cancellationToken);
                response.EnsureSuccessStatusCode();
                
                var jsonString = await response.Content.ReadAsStringAsync();
                var orders = JsonConvert.DeserializeObject<List<Order>>(jsonString, JsonSettings) ?? new List<Order>();
                
                // Mark as dine-in and load items for each order
                foreach (var order in orders)
                {
                    // The type comes from which endpoint was called, overriding any JSON value or
                    // the model default.
                    order.OrderType = "dine-in";
                    // Makes one extra request per order, in sequence: 10 orders mean 11 requests
                    // per attempt. A retry after a list failure repeats all of them. Item failures
                    // return an empty list, so they never trigger a retry.
                    order.Items = await GetDineInOrderItems(order.OrderId, cancellationToken);
                }
                
                return orders;
            }, cancellationToken);
        }
        
        public async Task<List<Order>> GetPickupOrders(CancellationToken cancellationToken = default)
        {
            try
            {
                // Once retries are exhausted, any exception, cancellation included, becomes an
                // empty list that looks like "no orders". The connection flag and event still
                // report the outage.
                return await ExecuteWithRetryAsync(async () =>
                {
                    var endpoint = $"{apiBaseUrl}/public/pickup-orders-list";
                    if (!string.IsNullOrEmpty(currentEstablishmentKey))
                    {
                        endpoint += $"?establishment_key={HttpUtility.UrlEncode(currentEstablishmentKey)}";
                    }
                    
                    var response = await httpClient.GetAsync(endpoint, cancellationToken);
                    response.EnsureSuccessStatusCode();
                    
                    var jsonString = await response.Content.ReadAsStringAsync();
                    var orders = JsonConvert.DeserializeObject<List<Order>>(jsonString, JsonSettings) ?? new List<Order>();
                    
                    // Mark as pickup orders
                    foreach (var order in orders)
                    {
                        // Pickup orders keep Items exactly as deserialized; no per-order item
                        // request is made.
                        order.OrderType = "pickup";
                    }
                    
                    return orders;
                }, cancellationToken);
            }
            catch (Exception)
            {
                return new List<Order>();
            }
        }
        
        async Task<List<OrderItem>> GetDineInOrderItems(int orderId, CancellationToken cancellationToken = default)
        {
            try
            {
                // This URL carries no establishment key, and the request does not go through the
                // retry wrapper.
                var response = await httpClient.GetAsync($"{apiBaseUrl}/public/orders/{orderId}/items", cancellationToken);
                response.EnsureSuccessStatusCode();
                
                var jsonString = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<List<OrderItem>>(jsonString, JsonSettings) ?? new List<OrderItem>();
            }
            catch
            {
                // Any failure, cancellation included, yields an empty list, so the order is still
                // returned, just without items.
                return new List<OrderItem>();
            }
        }

        public async Task UpdateOrderStatus(int orderId, string newStatus, CancellationToken cancellationToken = default)
        {
            await ExecuteWithRetryAsync(async () =>
            {
                // The key and new status travel in the JSON body. The status string is passed
                // through without checking.
                var content = new StringContent(JsonConvert.SerializeObject(new { status = newStatus, establishmentKey = currentEstablishmentKey }), Encoding.UTF8, "application/json");
                // PutAsync gets no token, so cancellation is only observed before and between
                // attempts.
                var response = await httpClient.PutAsync($"{apiBaseUrl}/public/orders/{orderId}/status", content);
                response.EnsureSuccessStatusCode();
                return true;
            }, cancellationToken);
        }
        
        public async Task UpdatePickupOrderStatus(int orderId, string newStatus, CancellationToken cancellationToken = default)
        {
            await ExecuteWithRetryAsync(async () =>
            {
                var content = new StringContent(JsonConvert.SerializeObject(new { status = newStatus, establishmentKey = currentEstablishmentKey }), Encoding.UTF8, "application/json");
                // Identical to UpdateOrderStatus except for the pickup-orders path segment.
                var response = await httpClient.PutAsync($"{apiBaseUrl}/public/pickup-orders/{orderId}/status", content);
                response.EnsureSuccessStatusCode();
                return true;
            }, cancellationToken);
        }
        
        public async Task<List<WaiterCall>> GetPendingWaiterCalls(CancellationToken cancellationToken = default)
        {
            try
            {
                return await ExecuteWithRetryAsync(async () =>
                {
                    var endpoint = $"{apiBaseUrl}/public/waiter-calls";
                    if (!string.IsNullOrEmpty(currentEstablishmentKey))
                    {
                        endpoint += $"?establishment_key={HttpUtility.UrlEncode(currentEstablishmentKey)}";
                    }
                    
                    var response = await httpClient.GetAsync(endpoint, cancellationToken);
                    response.EnsureSuccessStatusCode();
                    
                    var jsonString = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<List<WaiterCall>>(jsonString, JsonSettings) ?? new List<WaiterCall>();
                }, cancellationToken);
            }
            catch (Exception)
            {
                // As with pickup orders, failures after retries, cancellation included, come back
                // as an empty list while the connection event reports the outage.
                return new List<WaiterCall>();
            }
        }
        
        public async Task UpdateWaiterCallStatus(int callId, string newStatus, CancellationToken cancellationToken = default)
        {
            await ExecuteWithRetryAsync(async () =>
            {
                // IMPORTANT: Include establishmentKey for authentication
                var content = new StringContent(JsonConvert.SerializeObject(new { status = newStatus, establishmentKey = currentEstablishmentKey }), Encoding.UTF8, "application/json");
                var response = await httpClient.PutAsync($"{apiBaseUrl}/public/waiter-calls/{callId}/status", content);
                response.EnsureSuccessStatusCode();
                return true;
            }, cancellationToken);
        }
        
        public async Task<byte[]?> LoadImageAsync(string imageUrl, CancellationToken cancellationToken = default)
        {
            try
            {
                var siteBaseUrl = apiBaseUrl.EndsWith("/api") ? apiBaseUrl.Substring(0, apiBaseUrl.Length - 4) : apiBaseUrl;
                var fullUrl = imageUrl.StartsWith("http") ? imageUrl : $"{siteBaseUrl}{imageUrl}";
                
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Caps the download at 10 seconds, separate from the client timeout, while still
                // following the caller's token through the linked source.
                cts.CancelAfter(TimeSpan.FromSeconds(10));
                
                using var response = await httpClient.GetAsync(fullUrl, cts.Token);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync();
            }
            catch (OperationCanceledException)
            {
                // Rethrows caller cancellation, the 10-second cap and the client timeout, since
                // TaskCanceledException derives from OperationCanceledException. Other failures
                // return null. There is no retry and no change to the connection flag.
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// The _disposed flag makes repeated Dispose calls do nothing. With no finalizer, the
        /// disposing=false path releases nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    httpClient?.Dispose();
                }
                _disposed = true;
            }
        }
    }
    
    /// <summary>
    /// Deserialized from the validation reply: Success and Message report the outcome, and the
    /// establishment fields identify the matched establishment.
    /// </summary>
    public class EstablishmentValidationResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        
        [JsonProperty("establishmentId")]
        public int EstablishmentId { get; set; }
        
        [JsonProperty("establishmentName")]
        public string? EstablishmentName { get; set; }
        
        [JsonProperty("message")]
        public string? Message { get; set; }
    }
}
