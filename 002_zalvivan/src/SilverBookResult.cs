/*
 * Data holders for silver bookkeeping results: wallet history entries, mail settlements, per-row
 * deltas and totals, where unknown incoming and outgoing amounts are kept apart from known ones.
 */
using System.Collections.Generic;

namespace ZalviVan
{
    public class WalletHistory
    {
        public string Report;
        public CysaVia.SilverEntry Entry;
    }
    public class MailSettlement
    {
        public string Key;
        public string Fingerprint;
        public string Mode;
        public string WalletKey;
        public string At;
        public decimal Amount;
        public string Note = "";
    }
    public class SilverBookRow
    {
        public string Key;
        public string At;
        public string Source;
        public string Detail;
        public string Status;
        public string Owner;
        public string MailKey;
        /// <summary>
        /// Nullable, so a row can carry no known amount.
        /// </summary>
        public decimal? Delta;
    }
    public class SilverBookResult
    {
        public decimal Incoming, Outgoing, UnknownIncoming, UnknownOutgoing;
        public int Pending;
        public string Earliest;
        public List<SilverBookRow> Rows = new List<SilverBookRow>();
        /// <summary>
        /// Uses known amounts only; unknown totals stay outside the net.
        /// </summary>
        public decimal Net { get { return Incoming - Outgoing; } }
    }
}
