/*
 * Declares cancellable synchronous seams for network calls: a GET by URI and a contribution
 * request by region and form.
 */
#pragma warning disable CS1591
using System;
using System.Threading;

namespace QuabeVio {
    public interface IAodpTransport { AodpHttpResult Get(Uri uri, CancellationToken cancel); }

    public interface IContributionWire { ContributionReply Request(string region, string form, CancellationToken cancel); }
}
#pragma warning restore CS1591
