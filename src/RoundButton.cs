/*
 * Self-painted WinForms controls: a rounded button with an optional drop shade, a rounded frame
 * that lays out a TextBox, a scroll container with its own bar, and a printer row with a checkbox,
 * an icon and two text links. Each paint starts by filling the whole client area with the parent's
 * back color (or Skin.Paper), so the corners outside the rounded shapes blend in. ScrollView moves
 * its FlowLayoutPanel to a negative Y offset instead of scrolling natively. CopierRow computes its
 * link rectangles while painting and its mouse handlers hit-test those rectangles, so clicks on
 * links depend on an earlier paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Syderio
{
    internal class RoundButton : Button
    {
        /// <summary>
        /// When Edge is Empty the button is flat: it has no shade, uses a fixed beige face when
        /// disabled, and mixes toward Skin.Tint on hover. Otherwise Edge fills the shade under the
        /// face.
        /// </summary>
        public Color Edge = Color.Empty;
        /// <summary>
        /// The outline is drawn around the face only when Border is not Empty.
        /// </summary>
        public Color Border = Color.Empty;
        /// <summary>
        /// Passed through Skin.S before use as the corner radius.
        /// </summary>
        public int Radius = 12;
        /// <summary>
        /// hot is set while the pointer is over the button and down while it is pressed; they only
        /// change how the button is painted.
        /// </summary>
        private bool hot, down;

        public RoundButton()
        {
            // UserPaint makes OnPaint draw everything, ResizeRedraw repaints on every resize, and
            // the double-buffer pair keeps the layered fills from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            UseVisualStyleBackColor = false;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hot = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hot = false;
            // Leaving also clears down, so a press released outside the button doesn't leave it
            // drawn sunk.
            down = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            down = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            down = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        /// <summary>
        /// Linear blend per RGB channel, with a fully opaque result. For example, R 0 toward 200 at
        /// t 0.55 gives 110; t 0 returns a and t 1 returns b.
        /// </summary>
        private static Color Mix(Color a, Color b, float t)
        {
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.None;
            using (SolidBrush b = new SolidBrush(Parent != null ? Parent.BackColor : Skin.Paper))
                g.FillRectangle(b, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            bool flat = Edge.IsEmpty;
            int rad = Skin.S(Radius);
            // Shade depth is 0 for flat buttons, otherwise Skin.S(4) but never less than 2.
            int shade = flat ? 0 : Math.Max(2, Skin.S(4));
            // A pressed, enabled button drops its face by half the shade, for example 2 of 4
            // pixels, so less of the shade strip shows below it.
            int dy = down && Enabled ? shade / 2 : 0;
            Color face = !Enabled && flat ? Color.FromArgb(214, 205, 194) : BackColor;
            // Disabled flat text is blended 55% into the face. Disabled shaded buttons keep
            // BackColor and use near-white text.
            Color fore = Enabled ? ForeColor : flat ? Mix(ForeColor, face, 0.55f) : Color.FromArgb(250, 246, 240);
            // Hover mixes the face 60% toward Skin.Tint when flat and 10% toward white when
            // shaded.
            if (hot && Enabled) face = Mix(face, flat ? Skin.Tint : Color.White, flat ? 0.6f : 0.1f);

            // The shade is the same rounded shape moved down by shade. The face is painted over
            // it, so a strip shade pixels high stays visible at the bottom.
            if (shade > 0)
                using (SolidBrush b = new SolidBrush(Enabled ? Edge : Color.FromArgb(196, 186, 174)))
                using (GraphicsPath p = Skin.Round(new Rectangle(0, shade, Width - 1, Height - 1 - shade), rad))
                    g.FillPath(b, p);
            // Text is centred in this same rectangle so it moves down with the face when pressed.
            Rectangle r = new Rectangle(0, dy, Width - 1, Height - 1 - shade);
            using (SolidBrush b = new SolidBrush(face))
            using (GraphicsPath p = Skin.Round(r, rad))
            {
                g.FillPath(b, p);
                if (!Border.IsEmpty)
                    using (Pen k = new Pen(Border, Math.Max(1f, Skin.K * 1.2f)))
                        g.DrawPath(k, p);
            }
            TextRenderer.DrawText(g, Text, Font, r, fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }

    /// 필드(입력칸) 바탕 — 둥근 테두리 안에 텍스트박스
    internal class RoundBox : BufPanel
    {
        /// <summary>
        /// Halo fills the full outer rounded shape. Fill and Border paint an inner shape inset by
        /// Skin.S(4), so Halo shows as a ring around the field.
        /// </summary>
        public Color Border = Skin.Main, Halo = Skin.Tint, Fill = Skin.Ivory;
        /// <summary>
        /// Positioned by OnLayout when set.
        /// </summary>
        public TextBox Box;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.None;
            using (SolidBrush b = new SolidBrush(Parent != null ? Parent.BackColor : Skin.Paper))
                g.FillRectangle(b, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int inset = Skin.S(4);
            using (SolidBrush b = new SolidBrush(Halo))
            using (GraphicsPath p = Skin.Round(new Rectangle(0, 0, Width - 1, Height - 1), Skin.S(14)))
                g.FillPath(b, p);
            Rectangle r = new Rectangle(inset, inset, Width - 1 - 2 * inset, Height - 1 - 2 * inset);
            using (SolidBrush b = new SolidBrush(Fill))
            using (Pen k = new Pen(Border, Math.Max(1.5f, Skin.K * 1.6f)))
            using (GraphicsPath p = Skin.Round(r, Skin.S(11)))
            {
                g.FillPath(b, p);
                g.DrawPath(k, p);
            }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (Box != null)
            {
                Box.Left = Skin.S(20);
                // Box keeps a Skin.S(20) margin on each side with a width of at least 10, and is
                // centred vertically. Top is clamped to 0 if Box is taller than the frame.
                Box.Width = Math.Max(10, Width - Skin.S(40));
                Box.Top = Math.Max(0, (Height - Box.Height) / 2);
            }
        }
    }

    /// 항목 많을 때 마우스 휠로 훑는 틀 — 오른쪽에 막대. 안 넘치면 막대는 숨는다.
    internal class ScrollView : Panel
    {
        /// <summary>
        /// Inner's height sets the scroll range, and Relayout moves it by changing its Location.
        /// </summary>
        public readonly FlowLayoutPanel Inner;
        readonly BufPanel bar = new BufPanel();
        /// <summary>
        /// off is the number of pixels scrolled, kept between 0 and Max by Relayout. dragY and
        /// dragOff hold the mouse Y and the offset when a thumb drag begins.
        /// </summary>
        int off, dragY, dragOff;
        bool drag;

        public ScrollView(FlowLayoutPanel inner)
        {
            Inner = inner;
            Controls.Add(bar);
            Controls.Add(inner);
            bar.Cursor = Cursors.Hand;
            bar.Paint += PaintBar;
            bar.MouseDown += delegate(object s, MouseEventArgs e)
            {
                Rectangle t = Thumb();
                // Pressing the thumb starts a drag. Pressing the track above or below it pages by
                // Height minus Skin.S(40), but at least Skin.S(40), in that direction.
                if (t.Contains(e.Location)) { drag = true; dragY = e.Y; dragOff = off; }
                else To(off + (e.Y < t.Top ? -1 : 1) * Math.Max(Skin.S(40), Height - Skin.S(40)));
            };
            bar.MouseMove += delegate(object s, MouseEventArgs e)
            {
                if (!drag) return;
                // Mouse travel along the free track maps to the full range. With Height 400 and
                // Inner 1000, Max is 600 and the thumb is 160, so track is 240; a 40 px drag moves
                // off by 40*600/240 = 100. The long cast keeps the product from overflowing.
                int track = Math.Max(1, Height - Thumb().Height);
                To(dragOff + (int)((long)(e.Y - dragY) * Max / track));
            };
            bar.MouseUp += delegate { drag = false; };
            // A resize of either Inner or the view re-clamps off and reshapes the bar.
            inner.SizeChanged += delegate { Relayout(); };
            SizeChanged += delegate { Relayout(); };
        }

        int BarW { get { return Skin.S(16); } }
        /// <summary>
        /// 0 when the content fits, which hides the bar and pins off at 0.
        /// </summary>
        int Max { get { return Math.Max(0, Inner.Height - Height); } }

        /// <summary>
        /// Width offered to rows: room is left for the bar plus a Skin.S(8) gap, but never less
        /// than Skin.S(200).
        /// </summary>
        public int RowWidth { get { return Math.Max(Skin.S(200), Width - BarW - Skin.S(8)); } }

        /// <summary>
        /// No clamping here; Relayout does it.
        /// </summary>
        void To(int v) { off = v; Relayout(); }

        public void Relayout()
        {
            off = Math.Max(0, Math.Min(off, Max));
            Inner.Location = new Point(0, -off);
            bar.Bounds = new Rectangle(Width - BarW, 0, BarW, Height);
            // The bar shows only when content overflows. BringToFront keeps it above Inner where
            // the two overlap.
            bar.Visible = Max > 0;
            bar.BringToFront();
            bar.Invalidate();
        }

        Rectangle Thumb()
        {
            // Thumb height is Height²/Inner.Height, at least Skin.S(36) and at most Height. In the
            // example above, off 300 puts its top at (400-160)*300/600 = 120.
            int h = Math.Max(Skin.S(36), (int)((long)Height * Height / Math.Max(1, Inner.Height)));
            h = Math.Min(h, Height);
            return new Rectangle(0, Max == 0 ? 0 : (int)((long)(Height - h) * off / Max), bar.Width, h);
        }

        /// <summary>
        /// Draws the track as a pill, then the thumb as a pill narrowed by 1 px per side with a
        /// height of at least 4.
        /// </summary>
        void PaintBar(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.None;
            using (SolidBrush b = new SolidBrush(BackColor))
                g.FillRectangle(b, bar.ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int w = bar.Width;
            using (SolidBrush b = new SolidBrush(Skin.TintLine))
            using (GraphicsPath p = Skin.Round(new Rectangle(1, 0, w - 2, bar.Height - 1), w / 2))
                g.FillPath(b, p);
            Rectangle t = Thumb();
            t.Inflate(-1, 0);
            using (SolidBrush b = new SolidBrush(Skin.Main))
            using (GraphicsPath p = Skin.Round(new Rectangle(t.X, t.Y, t.Width, Math.Max(4, t.Height - 1)), w / 2))
                g.FillPath(b, p);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Each wheel event scrolls Skin.S(50) by the sign of Delta only. Rolling forward
            // (positive Delta) lowers off.
            To(off - Math.Sign(e.Delta) * Skin.S(50));
            base.OnMouseWheel(e);
        }
    }

    /// 프린터 행 — 체크칸 + "3층 복합기"
    internal class CopierRow : BufPanel
    {
        public CopierInfo Info;
        public CheckBox Check;
        /// <summary>
        /// When Blocked is set, a click anywhere calls only OnBlocked and the row is greyed.
        /// </summary>
        public Action OnPick, OnRemove, OnBlocked;
        /// <summary>
        /// When non-null, Note replaces the IP line. NoteWarn draws that line in orange-brown.
        /// </summary>
        public string Note;
        public bool NoteWarn;
        public bool Blocked;
        public bool Links = true;
        /// <summary>
        /// Link hit areas filled in by OnPaint. They are Empty before the first paint and whenever
        /// Links is false.
        /// </summary>
        Rectangle rPick, rDel;
        /// <summary>
        /// 0 = no link hovered, 1 = the change-model link, 2 = the remove link.
        /// </summary>
        int hot;

        const TextFormatFlags OneLine = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine |
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        static readonly Font FName = Skin.F(13, true), FIp = Skin.F(10.5f, true);
        static readonly Font FLink = new Font(Skin.F(10, true), FontStyle.Bold | FontStyle.Underline);

        public CopierRow()
        {
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Draws the copier icon in a 48x48 design space scaled into r, so the pen width scales
        /// too. Restore undoes the transform for later drawing.
        /// </summary>
        static void Copier(Graphics g, Rectangle r, Color c)
        {
            GraphicsState st = g.Save();
            g.TranslateTransform(r.X, r.Y);
            g.ScaleTransform(r.Width / 48f, r.Height / 48f);
            using (Pen p = new Pen(c, 2.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                g.DrawLines(p, new PointF[] {
                    new PointF(9, 30.2f), new PointF(8.9f, 17.7f), new PointF(11, 15.5f),
                    new PointF(37.1f, 15.5f), new PointF(39.1f, 17.6f), new PointF(39.1f, 30.3f), new PointF(9, 30.2f) });
                g.DrawLines(p, new PointF[] {
                    new PointF(13.2f, 15.3f), new PointF(15.5f, 9f), new PointF(32.7f, 9f), new PointF(35.2f, 15.3f) });
                g.DrawLines(p, new PointF[] {
                    new PointF(11.2f, 30.4f), new PointF(11.2f, 40.6f), new PointF(37.1f, 40.6f), new PointF(37.1f, 30.3f) });
                g.DrawLine(p, 15.8f, 35.5f, 32.4f, 35.5f);
                g.DrawLine(p, 29.8f, 21.6f, 34.4f, 21.6f);
            }
            g.Restore(st);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.None;
            bool on = Check != null && Check.Checked;
            // Skips degenerate sizes, which would also give a zero-size gradient rectangle.
            if (Width < 4 || Height < 4) return;
            using (SolidBrush b = new SolidBrush(Skin.Paper))
                g.FillRectangle(b, ClientRectangle);
            // A checked row gets a left-to-right gradient from Skin.Tint to Skin.Paper over its
            // bottom separator line.
            if (on)
                using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, Width, Height), Skin.Tint, Skin.Paper, 0f))
                    g.FillRectangle(b, ClientRectangle);
            using (Pen p = new Pen(Skin.Line))
                g.DrawLine(p, 0, Height - 1, Width, Height - 1);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int bs = Skin.S(26);
            // The checkbox is a Skin.S(26) square near the left edge, centred vertically. It is
            // filled with a tick when checked, ivory when unchecked, and grey when blocked.
            Rectangle bx = new Rectangle(Skin.S(10), (Height - bs) / 2, bs, bs);
            using (GraphicsPath p = Skin.Round(bx, Skin.S(7)))
            {
                if (on)
                {
                    using (SolidBrush b = new SolidBrush(Skin.Main)) g.FillPath(b, p);
                    Skin.Tick(g, bx, Color.White, Math.Max(2f, Skin.K * 2.4f));
                }
                else
                {
                    using (SolidBrush b = new SolidBrush(Blocked ? Color.FromArgb(236, 229, 220) : Skin.Ivory))
                        g.FillPath(b, p);
                    using (Pen k = new Pen(Blocked ? Color.FromArgb(222, 212, 198) : Color.FromArgb(200, 186, 166), Math.Max(1.5f, Skin.K * 1.6f)))
                        g.DrawPath(k, p);
                }
            }
            int ci = Skin.S(34);
            Copier(g, new Rectangle(Skin.S(48), (Height - ci) / 2, ci, ci), on ? Skin.Main : (Blocked ? Color.FromArgb(176, 164, 150) : Skin.Sub));

            // Reset first so that a row painted with Links off keeps no stale hit areas.
            rPick = rDel = Rectangle.Empty;
            if (Links)
            {
                Size sp = TextRenderer.MeasureText(g, "빼기", FLink, Size.Empty, TextFormatFlags.NoPadding);
                Size sc = TextRenderer.MeasureText(g, "기종 바꾸기", FLink, Size.Empty, TextFormatFlags.NoPadding);
                // The remove link is right-aligned Skin.S(8) from the edge, and the change-model
                // link sits Skin.S(16) to its left. Both heights are extended by Skin.S(4).
                rDel = new Rectangle(Width - Skin.S(8) - sp.Width, (Height - sp.Height) / 2, sp.Width, sp.Height + Skin.S(4));
                rPick = new Rectangle(rDel.Left - Skin.S(16) - sc.Width, rDel.Top, sc.Width, rDel.Height);
                TextRenderer.DrawText(g, "빼기", FLink, rDel, hot == 2 ? Skin.OrangeD : Skin.Sub, TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, "기종 바꾸기", FLink, rPick, hot == 1 ? Skin.Main : Skin.Sub, TextFormatFlags.NoPadding);
            }

            // Without Info, or with an empty or "unknown" Maker, an orange prompt replaces the
            // name.
            bool lost = Info == null || Info.Maker == "unknown" || Info.Maker == "";
            // The name column starts at Skin.S(92) and stops Skin.S(10) before the change-model
            // link, or the right edge when links are hidden, with a width of at least 10.
            int nx = Skin.S(92), nw = Math.Max(10, (Links ? rPick.Left : Width) - Skin.S(10) - nx);
            TextRenderer.DrawText(g, lost ? "기종을 못 찾았어요 · 골라 주세요" : Info.Name,
                FName, new Rectangle(nx, Height / 2 - Skin.S(25), nw, Skin.S(26)), lost ? Color.FromArgb(180, 87, 15) : (Blocked ? Skin.Sub : Skin.Ink), OneLine);
            TextRenderer.DrawText(g, Note ?? (Info == null ? "" : Info.Ip),
                FIp, new Rectangle(nx, Height / 2 + Skin.S(2), nw, Skin.S(20)), NoteWarn ? Color.FromArgb(180, 87, 15) : Skin.Sub, OneLine);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The row repaints only when the hovered link changes, not on every move.
            int h = rPick.Contains(e.Location) ? 1 : rDel.Contains(e.Location) ? 2 : 0;
            if (h != hot) { hot = h; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (hot != 0) { hot = 0; Invalidate(); }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            // Click targets extend Skin.S(6) sideways and Skin.S(10) vertically beyond the drawn
            // text. The Links checks matter because an inflated Empty rectangle still covers a
            // small area at the top-left corner.
            Rectangle pick = Rectangle.Inflate(rPick, Skin.S(6), Skin.S(10));
            Rectangle del = Rectangle.Inflate(rDel, Skin.S(6), Skin.S(10));
            // Priority order: blocked, then the change-model link, then remove. A click elsewhere
            // toggles Check.
            if (Blocked) { if (OnBlocked != null) OnBlocked(); }
            else if (Links && pick.Contains(e.Location)) { if (OnPick != null) OnPick(); }
            else if (Links && del.Contains(e.Location)) { if (OnRemove != null) OnRemove(); }
            else if (Check != null) Check.Checked = !Check.Checked;
        }
    }
}
