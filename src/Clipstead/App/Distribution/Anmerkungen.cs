using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Distribution;

namespace App.Distribution
{
    /// <summary>Die Grundlage der Anmerkungen: Farbe, Staerke und die gemeinsamen Zeichenhilfen.</summary>
    public abstract class AnnotationBase {
        /// <summary>Die Farbe, mit der gezeichnet wird.</summary>
        public Color Farbe { get; init; }

        /// <summary>Die Staerke in Pixeln.</summary>
        public double Staerke { get; init; }

        /// <summary>Nimmt einen neuen Punkt der Maus auf; hier ohne Wirkung.</summary>
        public virtual void UpdatePoint(Point o, bool p) {
        }

        /// <summary>Zeichnet die Anmerkung in die Anmerkungsschicht.</summary>
        public abstract void Render(DrawingContext o, BitmapSource p);

        /// <summary>Ein runder Stift in der Farbe; o ist die Deckkraft.</summary>
        protected Pen CreatePen(double o = 1) => new(new SolidColorBrush(Color.FromArgb((byte)(255 * o), Farbe.R, Farbe.G, Farbe.B)), Staerke) {
            // Alpha is 255 times o, truncated: o=0.5 gives 127. o should stay within 0..1.
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };

        /// <summary>Die Huelle zweier Punkte; h haelt sie im Quadrat.</summary>
        protected static Rect GetBoundingRect(Point o, Point p, bool h) {
            if (h) {
                double r = Math.Max(Math.Abs(p.X - o.X), Math.Abs(p.Y - o.Y));
                // Stretches the shorter side to the longer one and keeps the drag direction
                // through Math.Sign. From o=(0,0) to p=(30,-10): r=30, p becomes (30,-30). A side
                // with zero extent has sign 0 and stays zero.
                p = new Point(o.X + Math.Sign(p.X - o.X) * r, o.Y + Math.Sign(p.Y - o.Y) * r);
            }
            return new Rect(o, p);
        }

        /// <summary>Richtet die Linie auf ein Vielfaches von 45 Grad aus.</summary>
        /// <returns>Der um den Winkel berichtigte Endpunkt.</returns>
        protected static Point SnapToAngle(Point o, Point p) {
            double w = Math.Atan2(p.Y - o.Y, p.X - o.X);
            double st = Math.PI / 4;
            // Rounds to the nearest multiple of 45 degrees, so 50 degrees becomes 45. The length
            // from o stays unchanged.
            w = Math.Round(w / st) * st;
            double l = (p - o).Length;
            return new Point(o.X + Math.Cos(w) * l, o.Y + Math.Sin(w) * l);
        }
    }
}

namespace Annotations
{
    /// <summary>Ein freier Linienzug aus den Punkten der Maus.</summary>
    public sealed class FreehandStroke(Point anfang) : AnnotationBase
    {
        private readonly List<Point> _punkte = [anfang];

        /// <summary>Haengt einen Punkt an.</summary>
        public override void UpdatePoint(Point mitte, bool bleiben) {
            _punkte.Add(mitte);
        }

        /// <summary>Zeichnet den Linienzug, einen einzelnen Punkt als Tupfen.</summary>
        public override void Render(DrawingContext o, BitmapSource p) {
            // The list always holds at least the start point. A click without movement still
            // leaves a dot of diameter Staerke.
            if (_punkte.Count == 1) {
                o.DrawEllipse(new SolidColorBrush(Farbe), null, _punkte[0], Staerke / 2, Staerke / 2);
                return;
            }
            StreamGeometry geo = new();
            // Skips index 0 because BeginFigure already places that point. The figure is neither
            // filled nor closed.
            using (StreamGeometryContext g = geo.Open()) { g.BeginFigure(_punkte[0], false, false); g.PolyLineTo(_punkte.GetRange(1, _punkte.Count - 1), true, true); }
            geo.Freeze();
            o.DrawGeometry(null, CreatePen(), geo);
        }
    }

    /// <summary>Eine nummerierte Blase.</summary>
    public sealed class NumberMarker(Point mitte) : AnnotationBase
    {
        /// <summary>Der Mittelpunkt der Blase.</summary>
        public Point Mitte { get; private set; } = mitte;

        /// <summary>Der gezeigte Wert.</summary>
        public int Wert { get; init; }

        /// <summary>Die Groessenstufe der Blase.</summary>
        public double Groesse { get; init; }

        /// <summary>Zeichnet einen Rand in der Kontrastfarbe.</summary>
        public bool Rand { get; init; }

        /// <summary>Setzt die Mitte neu.</summary>
        public override void UpdatePoint(Point mitte, bool bleiben) {
            Mitte = mitte;
        }

        /// <summary>Zeichnet die Blase.</summary>
        public override void Render(DrawingContext o, BitmapSource p) {
            // Radius grows by 4 per size step from 10: Groesse 2 gives 18.
            DrawMarker(o, Mitte, Wert, Farbe, 10 + (double)Groesse * 4, Rand);
        }

        /// <summary>Zeichnet eine Zahlenblase; Zahl und Rand stehen in Schwarz oder Weiss, je nach Helligkeit der Farbe.</summary>
        public static void DrawMarker(DrawingContext o, Point p, int k, Color d, double g, bool rand) {
            // Perceived brightness from weighted channels. Above 150 the fill counts as light and
            // gets black text. Yellow (255,255,0) gives about 226, so black.
            bool w = d.R * .299 + d.G * .587 + d.B * .114 > 150;
            // Border is g/8 but at least 1.5; g=16 gives 2.
            o.DrawEllipse(new SolidColorBrush(d), rand ? new Pen(new SolidColorBrush(w ? Colors.Black : Colors.White), Math.Max(1.5, g / 8)) : null, p, g, g);
            FormattedText t = new(k.ToString(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), g * (k > 9 ? .95 : 1.1),
                new SolidColorBrush(w ? Colors.Black : Colors.White), 1);
            // Subtracts half the measured width and height so the text is centred on p.
            o.DrawText(t, new Point(p.X - t.Width / 2, p.Y - t.Height / 2));
        }
    }

    /// <summary>Ein Text an einer Stelle.</summary>
    public sealed class TextAnnotation(Point ort) : AnnotationBase
    {
        private string _inhalt = "";

        /// <summary>Der Einfuegepunkt.</summary>
        public Point Position { get; private set; } = ort;

        /// <summary>Der geschriebene Text.</summary>
        public string Inhalt {
            get => _inhalt;
            set => _inhalt = value;
        }

        /// <summary>Die Schriftgroesse.</summary>
        public double Groesse { get; init; }

        /// <summary>Setzt den Einfuegepunkt neu.</summary>
        public override void UpdatePoint(Point p, bool b) {
            Position = p;
        }

        /// <summary>Zeichnet den Text.</summary>
        public override void Render(DrawingContext o, BitmapSource p) {
            if (Inhalt.Length == 0) {
                return;
            }
            FormattedText t = new(Inhalt, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                Groesse, new SolidColorBrush(Farbe), 1);
            o.DrawText(t, Position);
        }
    }
}
