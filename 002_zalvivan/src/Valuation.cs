using System;

namespace ZalviVan
{
    /// <summary>Arrondis des montants de silvers rapprochés : précision du jeu (1/10 000) et créneaux de cinq minutes.</summary>
    public static class Valuation
    {
        public static decimal Round(decimal amount) { return Math.Round(amount, 4, MidpointRounding.AwayFromZero); }
        public static DateTime Round5(string at) { DateTime t = SilverBook.Utc(at); return new DateTime(t.Ticks - t.Ticks % TimeSpan.FromMinutes(5).Ticks, DateTimeKind.Utc); }
    }
}
