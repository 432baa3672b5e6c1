/*
 * Holds recorded activity outcomes and per-kind profit aggregates; net values are computed from
 * revenue and costs when read, not stored.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ZalviVan {
  public class ActivityOutcome {
    public string Id, Kind, At, Player, Server, Note, Reference;
    public decimal? Estimated, Received, Minutes;
    public decimal Costs;
    public bool CostsComplete;
    /// <summary>
    /// Net needs both a received amount and complete costs; ScriptIgnore keeps it out of serialized
    /// JSON.
    /// </summary>
    [ScriptIgnore]
    public decimal? Net { get { return Received.HasValue && CostsComplete ? Received.Value - Costs : (decimal?)null; } }
  }
  public class ProfitBook { public int Version=1; public List<ActivityOutcome> Rows=new List<ActivityOutcome>(); }
  public class ProfitTotal {
    public string Kind; public int Count, UnknownRevenue, UnknownCosts, Confirmed, Timed;
    public decimal Estimated, Received, Costs, Net, TimedNet, Minutes;
    /// <summary>
    /// Scales TimedNet to an hour: 300 over 90 minutes gives 200.
    /// </summary>
    public decimal? Hourly { get { return Minutes>0?TimedNet*60m/Minutes:(decimal?)null; } }
  }
}
