using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalviVan {
  public partial class FormApp : Form {
    // A tool of the menu and the group it stands in.
    class NavEntry { public NavGroup Group; public int Index; }
    NavigationPreferences preferences { get { return statsView.Navigation; } }
    int OverviewPage { get { return (int)ZalviVan.Page.Dashboard; } }
    readonly Dictionary<int,NavGroup> navGroup=new Dictionary<int,NavGroup>();
    NavGroup[] NavigationGroups=new NavGroup[0];
    // The groups as the menu lays them out for the current mode, without their controls.
    NavGroup[] DefaultNavGroups { get { return navGroups.Select(g=>new NavGroup{Title=g.Title,Pages=g.Pages}).ToArray(); } }
    List<NavGroup> GetNavGroups() { return navGroups; }
    void RenderNavigation() { foreach(NavGroup group in navGroups) RenderNavGroup(group); }
    // Only the tools the favourites accept, group by group in menu order.
    IEnumerable<NavEntry> NavEntries { get { return navGroups.SelectMany(g=>g.Pages.Where(p=>NavigationPreferences.Tools.Contains(p)).Select(p=>new NavEntry{Group=g,Index=p})); } }
    Task SaveNavigationPreferences(NavigationPreferences choices) { ApplyNavigationChoices(choices); return Task.FromResult(0); }
    // Gives the menu's groups the chosen layout (expanded or folded) and redraws them.
    Task SaveSharedNavigation() {
      foreach(NavGroup group in navGroups){ var chosen=NavigationGroups.FirstOrDefault(x=>x.Title==group.Title); if(chosen!=null) group.Expanded=chosen.Expanded; }
      RenderNavigation(); return Task.FromResult(0);
    }
  }
}
