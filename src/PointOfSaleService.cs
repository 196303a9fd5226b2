/*
 * Finds the point of sale for an order. A fresh lookup always wins, and each successful result is
 * cached per order with a four-hour expiry. When the order cannot be resolved, the last cached
 * value is returned instead. After every call, a background task removes entries whose expiry has
 * passed. The concurrent dictionary lets callers and the cleanup task share the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Framework.Common;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using log4net;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    public class PointOfSaleService
    {
        private readonly ConcurrentDictionary<Guid, CacheEntry> Cache = new ConcurrentDictionary<Guid, CacheEntry>();

        /// TTL кеширования заведений для платежей (сопоставление платежа с заведением)
        private static readonly TimeSpan Ttl = TimeSpan.FromHours(4);

        private readonly ILog Log = new LogWrapper(typeof(PointOfSaleService)).Log;
        private readonly IOperationService operationService;

        internal PointOfSaleService(IOperationService operationService)
        {
            this.operationService = operationService ?? throw new ArgumentNullException(nameof(operationService));
        }

        public Guid? GetPointOfSale(Guid orderId)
        {
            var pointOfSaleId = TryResolvePointOfSale(orderId);
            if (pointOfSaleId.HasValue)
            {
                // A new entry is stored with an expiry four hours from now. An existing one is
                // updated in place with the new id and a fresh expiry.
                Cache.AddOrUpdate(orderId,new CacheEntry { PointOfSaleId = pointOfSaleId.Value, ExpiresAt = DateTime.Now.Add(Ttl)},
                  (key, value) =>
                  {
                      value.ExpiresAt = DateTime.Now.Add(Ttl);
                      value.PointOfSaleId = pointOfSaleId.Value;
                      return value;
                  }
                );
            }
            else
            if (Cache.TryGetValue(orderId, out var entry))
            {
                pointOfSaleId =entry.PointOfSaleId;
            }
            CleanCache();
            return pointOfSaleId;
        }

        private Guid? TryResolvePointOfSale(Guid orderId)
        {
            var order = operationService.TryGetOrderById(orderId);
            if (order == null)
            {
                Log.Warn($"Order '{orderId}' not found to resolve PointOfSale");
                return null;
            }
            // The first payment that has a point of sale decides the result.
            var payment = order.Payments.Any() ? order.Payments.FirstOrDefault(p => p.PointOfSale != null) : null;
            if (payment != null)
            {
                return payment.PointOfSale?.Id;
            }
            // With no such payment, the point of sale comes from the document that
            // NeedToSplitOrderBeforePayment returns for the order.
            var document = operationService.NeedToSplitOrderBeforePayment(order);
            return document.PointOfSale?.Id;
        }

        private class CacheEntry
        {
            public Guid PointOfSaleId { get; set; }
            public DateTime ExpiresAt { get; set; }
        }
        private void CleanCache()
        {
            // The cleanup is started on the thread pool and not awaited, so the caller returns
            // before stale entries are removed.
            Task.Run(() =>
            {
            var keys = Cache.Where(d => d.Value.ExpiresAt < DateTime.Now).ToList();
            foreach (var key in keys)
            {
                Cache.TryRemove(key.Key, out _);
            }
            });
        }
    }
}
