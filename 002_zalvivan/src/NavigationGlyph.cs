/*
 * Draws one of a fixed set of small outline icons, chosen by an integer index, in the given
 * colour. Only the rectangle's top-left corner is used: drawing is translated there, and every
 * shape uses fixed coordinates within roughly 20 by 20 units. Indexes 1 and 12 share one shape.
 * Any index without its own case, such as 10, 11 or a negative value, gets the default shape.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZalviVan {
    public static class NavigationGlyph {
        public static void Draw(Graphics g, int index, Rectangle r, Color color) {
            // The state is saved before translating so that the Restore at the end undoes the
            // translation; without it, later drawing on the same Graphics would be shifted by r.X,
            // r.Y.
            GraphicsState state = g.Save();
            g.TranslateTransform(r.X, r.Y);
            // The pen is 1.4 units wide and is disposed when the switch ends, before the state is
            // restored.
            using (Pen pen = new Pen(color, 1.4f)) {
                switch (index) {
                    case 0:
                        // Both loops take the values 2 and 11 and stop at 20, so this draws a
                        // two-by-two grid of 6 by 6 squares.
                        for (int y = 2; y < 14; y += 9)
                            for (int x = 2; x < 14; x += 9)
                                g.DrawRectangle(pen, x, y, 6, 6);
                        break;
                    case 1: case 12:
                        // A full ellipse forms the top band from y 3 to 9. The arcs below sweep 0
                        // to 180 degrees, which in GDI+ runs clockwise through the bottom, so they
                        // draw only lower halves.
                        g.DrawEllipse(pen, 2, 3, 15, 6);
                        g.DrawArc(pen, 2, 7, 15, 6, 0, 180);
                        g.DrawArc(pen, 2, 11, 15, 6, 0, 180);
                        // These vertical lines at x 2 and 17 match the ellipse's left and right
                        // edges and join the stacked bands from y 6 to 14.
                        g.DrawLine(pen, 2, 6, 2, 14);
                        g.DrawLine(pen, 17, 6, 17, 14);
                        break;
                    case 2:
                        g.DrawLine(pen, 3, 2, 17, 17);
                        g.DrawLine(pen, 17, 2, 3, 17);
                        g.DrawLine(pen, 2, 12, 7, 17);
                        g.DrawLine(pen, 13, 17, 18, 12);
                        break;
                    case 3:
                        g.DrawRectangle(pen, 4, 3, 12, 15);
                        g.DrawLine(pen, 7, 2, 13, 2);
                        g.DrawLine(pen, 7, 8, 13, 8);
                        g.DrawLine(pen, 7, 12, 13, 12);
                        break;
                    case 4:
                        g.DrawPolygon(pen, new[] { new Point(2, 4), new Point(7, 2), new Point(13, 5),
                                                   new Point(18, 3), new Point(18, 16), new Point(13, 18),
                                                   new Point(7, 15), new Point(2, 17) });
                        g.DrawLine(pen, 7, 2, 7, 15);
                        g.DrawLine(pen, 13, 5, 13, 18);
                        break;
                    case 5:
                        g.DrawEllipse(pen, 2, 2, 16, 16);
                        // DrawString needs a brush rather than a pen, so a temporary brush in the
                        // same colour is created and disposed here.
                        using (SolidBrush b = new SolidBrush(color))
                            g.DrawString("?", Theme.Font(10, FontStyle.Bold), b, 4, 0);
                        break;
                    case 6:
                        g.DrawEllipse(pen, 7, 2, 6, 6);
                        g.DrawArc(pen, 4, 10, 12, 12, 180, 180);
                        g.DrawEllipse(pen, 1, 6, 4, 4);
                        g.DrawArc(pen, 0, 13, 6, 7, 180, 160);
                        g.DrawEllipse(pen, 15, 6, 4, 4);
                        g.DrawArc(pen, 14, 13, 6, 7, 200, 160);
                        break;
                    case 7:
                        g.DrawEllipse(pen, 2, 2, 16, 16);
                        g.DrawLine(pen, 10, 5, 10, 10);
                        g.DrawLine(pen, 10, 10, 14, 12);
                        break;
                    case 8:
                        // Both Bezier curves run between the same endpoints, (3,17) and (18,2), so
                        // together they close one outline. The line below runs inward from (3,17).
                        g.DrawBezier(pen, 3, 17, 0, 4, 10, 1, 18, 2);
                        g.DrawBezier(pen, 18, 2, 19, 12, 10, 18, 3, 17);
                        g.DrawLine(pen, 3, 17, 13, 7);
                        break;
                    case 14:
                        g.DrawLine(pen, 1, 2, 4, 2);
                        // DrawLines leaves the polyline open: it starts at (4,2), where the short
                        // line above ends, and it is not joined back from (5,5).
                        g.DrawLines(pen, new[] { new Point(4, 2), new Point(6, 13), new Point(16, 13), new Point(19, 5), new Point(5, 5) });
                        g.DrawEllipse(pen, 6, 16, 3, 3);
                        g.DrawEllipse(pen, 14, 16, 3, 3);
                        break;
                    case 13:
                        // DrawPolygon closes the shape itself, joining (11,7) back to (11,1).
                        g.DrawPolygon(pen, new[] { new Point(11, 1), new Point(3, 11), new Point(9, 11), new Point(7, 19), new Point(17, 7), new Point(11, 7) });
                        break;
                    case 9:
                        g.DrawLine(pen, 5, 18, 13, 8);
                        g.DrawPolygon(pen, new[] { new Point(6, 3), new Point(9, 0), new Point(18, 7), new Point(15, 11) });
                        break;
                    // Indexes with no case of their own fall here.
                    default:
                        g.DrawPolygon(pen, new[] { new Point(3, 3), new Point(10, 1), new Point(17, 3),
                                                   new Point(16, 12), new Point(10, 18), new Point(4, 12) });
                        g.DrawLine(pen, 10, 5, 10, 13);
                        g.DrawLine(pen, 6, 8, 14, 8);
                        break;
                }
            }
            // Restore brings back the transform that was saved before the translation.
            g.Restore(state);
        }
    }
}
