/*
 * Holds a user's chosen favourite page indexes and splits the ordered page list All into primary
 * pages and the rest. Both PrimaryPages and More call Validate first, so an invalid choice throws
 * instead of producing a partial menu.
 */
using System;
using System.Linq;

namespace ZalviVan {
    public class NavigationPreferences {
        public static readonly int[] Tools = { 1, 2, 3, 4, 7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 18, 22, 23 };
        public static readonly int[] All = { 0, 1, 2, 8, 9, 17, 10, 12, 13, 16, 3, 7, 18, 4, 14, 11, 19, 21, 20, 5, 22, 23 };

        public int Version = 1;
        public bool Simple = true;
        public int[] Favorites = { 1, 2, 7, 9, 16 };

        public static void Validate(NavigationPreferences p) {
            // Rejects null, any Version other than 1, duplicates, more favourites than Tools has,
            // and any id not in Tools. Every case throws the same message.
            if (p == null || p.Version != 1 || p.Favorites == null || p.Favorites.Length > Tools.Length
                || p.Favorites.Distinct().Count() != p.Favorites.Length || p.Favorites.Any(x => !Tools.Contains(x)))
                throw new Exception("Choix d’outils invalides.");
        }

        public static int[] PrimaryPages(NavigationPreferences p) {
            Validate(p);
            // Favourites keep All's order rather than their own. The defaults {1,2,7,9,16} give
            // {0,1,2,9,16,7}. Page 0 is not in Tools, so it cannot appear twice.
            return new[] { 0 }.Concat(All.Where(p.Favorites.Contains)).ToArray();
        }

        public static int[] More(NavigationPreferences p) {
            int[] main = PrimaryPages(p);
            // The remaining pages keep All's order; with the defaults this begins 8, 17, 10, 12.
            return All.Where(x => !main.Contains(x)).ToArray();
        }
    }
}
