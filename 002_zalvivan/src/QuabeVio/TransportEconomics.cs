/*
 * Estimates profit from buying an item at one location and selling it at another. Opportunities
 * pairs sellers with buyers within each region, item and quality, then ranks the fresh pairs that
 * are profitable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuabeVio { public static class TransportEconomics {
    public static TransportEstimate Calculate(EconomyQuote from, EconomyQuote to, TransportAssumptions a, DateTime now) {
        a.Validate();
        if(from == null || to == null || from.Region != to.Region || from.Item != to.Item || from.Quality != to.Quality || from.LocationKey == to.LocationKey || !from.Sell.HasValue || !to.Buy.HasValue) throw new ArgumentException("Choisis deux lieux distincts pour le même objet et la même qualité, avec un prix de vente au départ et d’achat à l’arrivée.");
        // Both the departure sell date and the arrival buy date must be no older than
        // MaximumAgeMinutes before now.
        bool fresh=AodpPrices.Utc(from.SellDate)>=now.AddMinutes(-a.MaximumAgeMinutes) && AodpPrices.Utc(to.BuyDate)>=now.AddMinutes(-a.MaximumAgeMinutes);
        decimal purchase=from.Sell.Value*a.Quantity, revenue=to.Buy.Value*a.Quantity;
        // Taxes apply to revenue only: for example, revenue 1000 with a 4% sale tax and a 2.5%
        // listing fee gives 65.
        decimal taxes=revenue*(a.SaleTaxPercent+a.ListingPercent)/100m;
        // Net stays null unless prices are fresh, fees are confirmed and a transport total is
        // given.
        return new TransportEstimate{From=from,To=to,Purchase=purchase,Revenue=revenue,Spread=revenue-purchase,Taxes=taxes,OtherCosts=a.OtherCosts,Transport=a.TransportTotal,Fresh=fresh,Net=(fresh&&a.FeesConfirmed&&a.TransportTotal.HasValue)?(decimal?)(revenue-purchase-taxes-a.OtherCosts-a.TransportTotal.Value):null};
    }
    public static List<TransportEstimate> Opportunities(IEnumerable<EconomyQuote> rows, TransportAssumptions a, DateTime now) {
        a.Validate(); var result=new List<TransportEstimate>();
        foreach(var g in rows.GroupBy(x=>x.Region+"|"+x.Item+"|"+x.Quality)) {
            var arr=g.ToArray(); if(arr.Length>200) throw new ArgumentException("Trop de lieux pour comparer ce produit.");
            foreach(var from in arr.Where(x=>x.Sell.HasValue)) foreach(var to in arr.Where(x=>x.Buy.HasValue && x.LocationKey!=from.LocationKey)) { var estimate=Calculate(from,to,a,now); if(estimate.Fresh&&estimate.Spread>0&&(estimate.Net==null||estimate.Net>0)) result.Add(estimate); }
        }
        // Estimates without a net value rank by their spread instead, and at most 200 are
        // returned.
        return result.OrderByDescending(x=>x.Net??x.Spread).Take(200).ToList();
    }
}}
