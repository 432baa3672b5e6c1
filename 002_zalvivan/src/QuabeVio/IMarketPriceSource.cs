/*
 * Declares a cancellable asynchronous source that answers a price query with a price result.
 */
#pragma warning disable CS1591
using System.Threading;

namespace QuabeVio {
    public interface IMarketPriceSource { System.Threading.Tasks.Task<PriceResult> FetchAsync(PriceQuery query, CancellationToken cancel); }
}
#pragma warning restore CS1591
