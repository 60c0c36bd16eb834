/*
 * Draws two kinds of annotation over a source bitmap: a stroke that can be a plain line, a
 * translucent marker or an arrow, and a shape that outlines, fills, pixelates or inverts a
 * rectangular area. Both types start with StartPoint and EndPoint equal; UpdatePoint moves only
 * the end point during the drag, and Render redraws from the current state each time.
 * ShapeAnnotation keeps the last pixelated or inverted bitmap and reuses it while the rectangle is
 * unchanged. The pixel effects copy the covered area into a buffer of four bytes per pixel, change
 * it and wrap it in a frozen 96-dpi Bgra32 bitmap.
 */
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using System.Windows.Media.Imaging;
using App.Distribution;
using ClipboardApp;
using Zwischenablage.Foto;

namespace Annotations {
    public sealed class ArrowAnnotation : AnnotationBase {
        /// Position, an der gedrückt worden ist.
        public Point StartPoint { get; init; }
        /// Position des Cursors.
        public Point EndPoint { get; private set; }
        /// Wird ein Pfeil gezeichnet?
        public bool MitPfeil { get; init; } = false;
        /// Marker-Edit?
        public bool Marker { get; init; } = false;
        
        public ArrowAnnotation(Point start) { StartPoint = start; EndPoint = start; }
        
        /// <summary>
        /// With shift held, the cursor position goes through SnapToAngle around StartPoint before
        /// it is stored; without it, the raw position is used.
        /// </summary>
        public override void UpdatePoint(Point ende, bool shift) { EndPoint = shift ? SnapToAngle(StartPoint, ende) : ende; }

        public override void Render(DrawingContext dc, BitmapSource src) {
            //im Marker-Modus:
            if (Marker) {
                var marker = CreatePen(0.35);
                // Flat caps keep the wide marker stroke from reaching past StartPoint and
                // EndPoint.
                marker.StartLineCap = marker.EndLineCap = PenLineCap.Flat;
                dc.DrawLine(marker, StartPoint, EndPoint);
                return;
            }
            //normaler Strich:
            if (!MitPfeil) {
                dc.DrawLine(CreatePen(1), StartPoint, EndPoint);
                return;
            }
            //mit Pfeil:
            Vector d = EndPoint - StartPoint;
            // A stroke shorter than one unit has no usable direction to normalize, so nothing is
            // drawn for it.
            if (d.Length < 1) return;
            d.Normalize();
            // Head length grows with stroke width but never drops below 10, and the half-width is
            // 0.55 of it: Staerke 5 gives h = 20 and b = 11, while Staerke 2 gives h = max(10, 8)
            // = 10 and b = 5.5.
            double h = Math.Max(10, Staerke * 4), b = h * 0.55;
            // The shaft stops at the base of the head, so its pen cap cannot stick out past the
            // pointed tip.
            Point bug = EndPoint - d * h;                                             //Basis der Pfeilspitze vor dem Linienende.
            // Rotating the unit direction by 90 degrees and scaling it by b gives the offset from
            // the base to each back corner of the head.
            Vector n = new Vector(-d.Y, d.X) * b;                                     //Abstand links/rechts.
            dc.DrawLine(CreatePen(1), StartPoint, bug);                               //Schaft.
            StreamGeometry g = new();                                                               //Pfeilspitze als Dreieck füllen.
            // The closed, filled triangle runs from the tip at EndPoint to the two base corners on
            // either side of the shaft end.
            using (StreamGeometryContext c = g.Open()) { c.BeginFigure(EndPoint, true, true); c.LineTo(bug + n, true, true); c.LineTo(bug - n, true, true); }
            // The head has a fill in Farbe and no outline pen.
            g.Freeze(); dc.DrawGeometry(new SolidColorBrush(Farbe), null, g);
        }
    }


    public sealed class ShapeAnnotation : AnnotationBase {
        /// Position, an der gedrückt worden ist.
        public Point StartPoint { get; init; }
        /// Position des Cursors.
        public Point EndPoint { get; private set; }
        /// Form des Rahmens
        public Form Form { get; init; }
        /// Eckenradius des Rahmens
        public double Radius { get; init; }
        /// Rahmen-Nummer
        public int Nummer { get; set; }
        /// Nummer mit Kontur zeichnen?
        public bool NummerRand { get; init; } = true;
        /// Blockgröße für die Verpixelung
        public int Block { get; init; } = 8;
        public ShapeAnnotation(Point start) { StartPoint = start; EndPoint = start; }

        /// <summary>
        /// cachedRect records which rectangle the cached effect bitmap was built for, so a later
        /// Render can tell whether it still matches.
        /// </summary>
        private BitmapSource? cachedImage = null; private Rect? cachedRect = null; //Zwischenspeicher für den bearbeiteten Bildbereich.
        /// <summary>
        /// Every drag step clears the cache, so the next pixelate or invert render rebuilds the
        /// bitmap from the source.
        /// </summary>
        public override void UpdatePoint(Point ende, bool shift) { EndPoint = ende; cachedImage = null; }

        public Rect GetBounds(bool quadrat = false) { return GetBoundingRect(StartPoint, EndPoint, quadrat); }

        public override void Render(DrawingContext dc, BitmapSource src) {
            //Bildbereich für die aktuelle Rahmen-Geometrie:
            Rect r = GetBounds(false);
            switch (Form) {
            case Form.Frame: dc.DrawRoundedRectangle(null, CreatePen(1), r, Radius, Radius); break;                       //Rand: Nur Kontur.
            case Form.FilledRectangle: dc.DrawRoundedRectangle(new SolidColorBrush(Farbe), null, r, Radius, Radius); break;   //Füllend: Farbe.
            // The ellipse is inscribed in r, with its centre at the middle of r and radii of half
            // the width and half the height.
            case Form.Circle: dc.DrawEllipse(null, CreatePen(1), new Point(r.X + (r.Width / 2), r.Y + (r.Height / 2)), r.Width / 2, r.Height / 2); break; //runder Rand: Nur Kontur.
            case Form.Pixelated:                                                                                   //verpixeln bzw. invertieren:
            case Form.Inverted:
                Int32Rect PixelArea = CastToPixelArea(r, src);                                                        // Rahmen in Pixel-Koordinaten umrechnen und begrenzen.
                // The method returns here instead of breaking, so an empty pixel area also skips
                // the number marker.
                if (PixelArea.Width < 1 || PixelArea.Height < 1) return;                                              // nix sichtbares.
                // Artefakt erstellen:
                if (cachedImage == null || cachedRect != r) {                                                         // -bei neuer Geometrie...
                    cachedImage = Form == Form.Pixelated ? PixelIt(src, PixelArea, Block) : Invert(src, PixelArea); //  Artefakt erstellen.
                    cachedRect = r;                                                                                   //  Artefakt-Wiederverwendungseigenschaften aktualisieren.
                }
                // The effect bitmap is placed on the whole-pixel rectangle rather than on r, which
                // uses pixel coordinates directly as drawing coordinates.
                dc.DrawImage(cachedImage, new Rect(PixelArea.X, PixelArea.Y, PixelArea.Width, PixelArea.Height)); //Artefakt einblenden.
                break;
            }
            if (Nummer > 0) {
                // Marker size is 2·Staerke + 9 with a floor of 12: Staerke 3 gives 15, and Staerke
                // 1 gives 11, which is raised to 12.
                double sz = Math.Max(12, Staerke * 2 + 9.0);
                // 0.7071 is about cos 45°, which puts the number on the ellipse's upper-left edge;
                // the other shapes use the rectangle's top-left corner.
                Point p = Form == Form.Circle ? new Point(r.X + r.Width / 2 - r.Width / 2 * 0.7071, r.Y + r.Height / 2 - r.Height / 2 * 0.7071) : r.TopLeft; //bei Kreisform: Punkt auf dem Rand bei 45°.
                NumberMarker.DrawMarker(dc, p, Nummer, Farbe, sz, NummerRand);
            }
        }
        private static Int32Rect CastToPixelArea(Rect r, BitmapSource src) { //Rahmen in Pixel-Koordinaten umrechnen und gültig beschränken.
            // Floor on the start side and ceiling on the end side take in partly covered pixels,
            // and the clamps keep the area inside the image. For example, X = -3.5 and Right = 6.5
            // give x0 = 0 and x1 = 7, so the width is 7.
            int x0 = (int)Math.Max(0.0, Math.Floor(r.X));
            int y0 = (int)Math.Max(0.0, Math.Floor(r.Y));
            int x1 = (int)Math.Min(src.PixelWidth, Math.Ceiling(r.Right));
            int y1 = (int)Math.Min(src.PixelHeight, Math.Ceiling(r.Bottom));
            // A rectangle lying wholly outside the image gives zero width or height, and Render
            // treats that as nothing to draw.
            return new Int32Rect(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
        }
        private static byte[] GetPixelArea(BitmapSource src, Int32Rect a) { //Originaldaten der Rahmenfläche gewinnen.
            // The buffer and stride both assume four bytes per pixel for the copied area.
            byte[] d = new byte[a.Width * a.Height * 4];
            src.CopyPixels(a, d, a.Width * 4, 0);
            return d;
        }
        /// <summary>
        /// The area is cut into block×block tiles; tiles on the right and bottom edges are smaller,
        /// so with w = 10 and block 8 the columns are 0–7 and 8–9.
        /// </summary>
        private static BitmapSource PixelIt(BitmapSource src, Int32Rect a, int block) { //Rahmenbereich mit Blockrastern artifizieren.
            byte[] d = GetPixelArea(src, a); int w = a.Width, h = a.Height;
            for (int y = 0; y < h; y += block)                                 //Blöcke...
                for (int x = 0; x < w; x += block) {
                    int R = 0, G = 0, B = 0, n = 0;
                    for (int yy = y; yy < Math.Min(y + block, h); yy++)        // ..für den...
                        for (int xx = x; xx < Math.Min(x + block, w); xx++) { // ..Zwischenblock farbsummieren und Anzahl-Pixel mitzählen lassen...
                            // Only the first three bytes of each pixel are added up; the fourth
                            // byte is ignored, and n counts the pixels in the tile.
                            int i = (yy * w + xx) * 4; R += d[i]; G += d[i + 1]; B += d[i + 2]; n++;
                        }
                    for (int yy = y; yy < Math.Min(y + block, h); yy++) //...und die Farbsumme des Blocks in primitiven Vergrößerungspixel umsetzen.
                        for (int xx = x; xx < Math.Min(x + block, w); xx++) {
                            // Each pixel in the tile gets the truncated integer average and a
                            // fourth byte of 255, which makes the result fully opaque.
                            int i = (yy * w + xx) * 4; d[i] = (byte)(R / n); d[i + 1] = (byte)(G / n); d[i + 2] = (byte)(B / n); d[i + 3] = 255;
                        }
                }
            BitmapSource b = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, d, w * 4); b.Freeze(); return b;
        }
        private static BitmapSource Invert(BitmapSource src, Int32Rect a) { //Rahmenbereich invertieren.
            // Each of the first three bytes becomes 255 minus its value, and the fourth byte is
            // set to 255, so inverted pixels are opaque.
            byte[] d = GetPixelArea(src, a); for (int i = 0; i < d.Length; i += 4) { d[i] = (byte)(255 - d[i]); d[i + 1] = (byte)(255 - d[i + 1]); d[i + 2] = (byte)(255 - d[i + 2]); d[i + 3] = 255; }
            BitmapSource b = BitmapSource.Create(a.Width, a.Height, 96, 96, PixelFormats.Bgra32, null, d, a.Width * 4); b.Freeze(); return b;
        }
    }
}
