using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalviVan {
  // Data grid in the theme's colours (ManagerStyle.Grid): raised muted headers, horizontal lines, gold-light selection.
  public class ManagerGrid : DataGridView {
    public ManagerGrid() {
      DoubleBuffered=true; ManagerStyle.Grid(this);
      ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing; ColumnHeadersHeight=34; RowTemplate.Height=30;
      DefaultCellStyle.Font=Theme.Font(9.5f,FontStyle.Regular); DefaultCellStyle.Padding=new Padding(4,0,4,0);
    }
  }
}
