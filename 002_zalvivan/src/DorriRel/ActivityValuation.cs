/*
 * Values a session's item totals of one kind by multiplying each quantity by a recorded unit
 * price. A price counts only if it was observed close enough to when it was valued. Calculate
 * tallies how many rows exist and how many found a usable price. For the "craft" kind, it also
 * derives a net figure once every row is priced and the costs are known.
 */
using System;

namespace DorriRel
{
    public class ActivityEstimate
    {
        public int Types;
        public int Priced;
        public decimal Value;
        public decimal? Net;
        public bool Complete
        {
            get { return Types>0 && Types==Priced; }
        }
    }

    public static class ActivityValuation
    {
        /// <summary>
        /// Uses the first value entry matching both kind and item index. The observation must fall
        /// between one hour before the later of the session's last update (or start) and the
        /// valuation time, and two minutes after valuation. Example: start 10:00, valued 12:00,
        /// observed 11:30 gives a window of 11:00 to 12:02, so the price is used.
        /// </summary>
        public static decimal? Unit(ActivitySession session, ActivityTotal row)
        {
            ActivityValue entry=null;
            foreach(var item in session.Values)
                if(item.Kind==row.Kind && item.ItemIndex==row.ItemIndex){entry=item;break;}
            if(entry==null) return null;
            DateTime since=ActivityRules.Utc(session.Updated??session.Started),valued=ActivityRules.Utc(entry.Valued),observed=ActivityRules.Utc(entry.Observed);
            if(valued>since) since=valued;
            return observed>=since.AddHours(-1) && observed<=valued.AddMinutes(2)?entry.UnitPrice:(decimal?)null;
        }
        public static ActivityEstimate Calculate(ActivitySession session, string kind)
        {
            var rows=System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(session.State.Totals,delegate(ActivityTotal x){return x.Kind==kind;}));
            var result=new ActivityEstimate{Types=rows.Count};
            foreach(var row in rows)
            {
                decimal? price=Unit(session,row);
                if(price==null)continue;
                result.Priced++;
                result.Value+=row.Quantity*price.Value;
            }
            // Net is left null unless all rows are priced, both session costs are set and no row
            // has unknown fees.
            if(kind=="craft" && result.Complete && session.MaterialCosts!=null && session.SaleCosts!=null
                && System.Linq.Enumerable.All(rows,delegate(ActivityTotal x){return x.UnknownFees==0;}))
            {
                decimal stationFees=System.Linq.Enumerable.Sum(rows,delegate(ActivityTotal x){return x.StationFees;});
                result.Net=result.Value-stationFees-session.MaterialCosts.Value-session.SaleCosts.Value;
            }
            return result;
        }
    }
}
