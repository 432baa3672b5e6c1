/*
 * Apply sets a form's font, icon and caption, then walks the whole control tree recursively. Each
 * control is recoloured according to its kind. Colours are replaced only while they are still
 * system defaults, so colours set explicitly are kept. ManagerGrid, ManagerComboBox and
 * ManagerButton skip the per-kind styling because they style themselves. Menu and
 * ManagerMenuColors give tool strips and context menus the dark renderer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalviVan {
  // Gives a form or a control tree the dark theme: only the colours still at their Windows defaults change.
  public static class ManagerStyle {
    public static void Apply(Control root) {
      var form=root as Form;
      if(form!=null){
        // The font changes only when the form still has the default control font.
        if(form.Font.Equals(Control.DefaultFont)) form.Font=Theme.Font(10);
        if(form.ShowIcon) form.Icon=Theme.AppIcon;
        // Caption needs a window handle; until one exists, the call waits for HandleCreated.
        if(form.IsHandleCreated) ManagerChrome.Caption(form); else form.HandleCreated+=delegate{ ManagerChrome.Caption(form); };
      }
      Paint(root);
    }
    /// <summary>
    /// These three system colours are what "still at its default" means throughout.
    /// </summary>
    static bool Default(Color c) { return c==SystemColors.Control || c==SystemColors.Window || c==SystemColors.ButtonFace; }
    static void Paint(Control c) {
      // The kinds are tested in an else-if chain, so each control gets at most one kind-specific
      // treatment.
      if(c is Form){ if(Default(c.BackColor)) c.BackColor=Theme.Bg; }
      else if(c is DataGridView){ if(!(c is ManagerGrid)) Grid((DataGridView)c); }
      else if(c is TextBoxBase || c is ListBox || c is NumericUpDown || c is ComboBox && !(c is ManagerComboBox)){
        if(Default(c.BackColor)) c.BackColor=Theme.Raised;
        // Only Fixed3D borders become FixedSingle; other border styles are left alone.
        if(c is TextBox && ((TextBox)c).BorderStyle==BorderStyle.Fixed3D) ((TextBox)c).BorderStyle=BorderStyle.FixedSingle;
        if(c is ComboBox) ((ComboBox)c).FlatStyle=FlatStyle.Flat;
      }
      else if(c is ButtonBase && !(c is ManagerButton) && !(c is CheckBox) && !(c is RadioButton)){
        // Check boxes and radio buttons keep their style; other buttons become flat with a Line
        // border.
        var b=(ButtonBase)c; b.FlatStyle=FlatStyle.Flat; b.FlatAppearance.BorderColor=Theme.Line; if(Default(b.BackColor)) b.BackColor=Theme.Raised;
      }
      else if(c is TabPage){ if(Default(c.BackColor)) c.BackColor=Theme.Panel; ((TabPage)c).UseVisualStyleBackColor=false; }
      else if(c is ToolStrip) Menu((ToolStrip)c);
      // DateTimePicker keeps its system text colour because its field stays a light box.
      if(!(c is DateTimePicker) && (c.ForeColor==SystemColors.ControlText || c.ForeColor==SystemColors.WindowText)) c.ForeColor=Theme.Text;
      // A context menu is not among the Controls children, so it is themed here.
      if(c.ContextMenuStrip!=null) Menu(c.ContextMenuStrip);
      // Recursion depth-first through every child.
      foreach(Control child in c.Controls) Paint(child);
    }
    static void Menu(ToolStrip menu) {
      // Each call installs a new renderer built on the dark colour table.
      menu.Renderer=new ToolStripProfessionalRenderer(new ManagerMenuColors());
      if(Default(menu.BackColor)) menu.BackColor=Theme.Panel;
      if(menu.ForeColor==SystemColors.ControlText) menu.ForeColor=Theme.Text;
    }
    /// <summary>
    /// Internal so that ManagerGrid's constructor can apply the same grid styling.
    /// </summary>
    internal static void Grid(DataGridView g) {
      g.EnableHeadersVisualStyles=false; g.BackgroundColor=Theme.Panel; g.GridColor=Theme.Line; g.BorderStyle=BorderStyle.None;
      g.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal; g.ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None;
      g.DefaultCellStyle.BackColor=Theme.Panel; g.DefaultCellStyle.ForeColor=Theme.Text; g.DefaultCellStyle.SelectionBackColor=Theme.Raised; g.DefaultCellStyle.SelectionForeColor=Theme.GoldLight;
      // Alternate rows use a slightly different dark shade from Panel.
      g.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(26,29,36);
      g.ColumnHeadersDefaultCellStyle.BackColor=Theme.Raised; g.ColumnHeadersDefaultCellStyle.ForeColor=Theme.Muted; g.ColumnHeadersDefaultCellStyle.SelectionBackColor=Theme.Raised;
      g.ColumnHeadersDefaultCellStyle.SelectionForeColor=Theme.Muted; g.ColumnHeadersDefaultCellStyle.Font=Theme.Font(9f,FontStyle.Bold);
      g.RowHeadersDefaultCellStyle.BackColor=Theme.Raised; g.RowHeadersDefaultCellStyle.ForeColor=Theme.Muted;
    }
  }
  // Menu colours of the dark theme, for ToolStripProfessionalRenderer.
  public class ManagerMenuColors : ProfessionalColorTable {
    /// <summary>
    /// Both ends of each selected and pressed gradient are Raised, so highlighted items fill with a
    /// flat colour.
    /// </summary>
    public override Color ToolStripDropDownBackground { get { return Theme.Panel; } }
    public override Color MenuBorder { get { return Theme.Line; } }
    public override Color MenuItemBorder { get { return Theme.Gold; } }
    public override Color MenuItemSelected { get { return Theme.Raised; } }
    public override Color MenuItemSelectedGradientBegin { get { return Theme.Raised; } }
    public override Color MenuItemSelectedGradientEnd { get { return Theme.Raised; } }
    public override Color MenuItemPressedGradientBegin { get { return Theme.Raised; } }
    public override Color MenuItemPressedGradientEnd { get { return Theme.Raised; } }
    public override Color ImageMarginGradientBegin { get { return Theme.Panel; } }
    public override Color ImageMarginGradientMiddle { get { return Theme.Panel; } }
    public override Color ImageMarginGradientEnd { get { return Theme.Panel; } }
    public override Color SeparatorDark { get { return Theme.Line; } }
    public override Color SeparatorLight { get { return Theme.Panel; } }
  }
}
