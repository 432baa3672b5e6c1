/*
 * Holds interface and reminder preferences with their defaults: both start at Version 1, both
 * periods at 4, and reminders are enabled with Minutes 15, Sound off and Changes on.
 */
using System;

namespace ZalviVan {
    public class SyncedInterface {
        public int Version = 1;
        public NavigationPreferences Navigation = new NavigationPreferences();
        public int DashboardPeriod = 4;
        public int SilverPeriod = 4;
    }
    public class SyncedReminders {
        public int Version = 1;
        public bool Enabled = true;
        public int Minutes = 15;
        public bool Sound = false;
        public bool Changes = true;
    }
}
