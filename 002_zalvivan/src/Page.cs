namespace ZalviVan {
  // The main window's pages, in the order of pageNames (workspace page index).
  public enum Page { Dashboard, Silver, Combat, Preparation, Routes, Help, GroupResults, Outings, Gathering, Crafting, Chests, Sites, Treasury, Energy, Market, Fame, Demands, Goals, Sessions, Backups, Administration, Devices, History, Profit }
}
