/*
 * Hand-drawn checkbox that starts checked. Any click toggles Marcado, and each change repaints a
 * rounded 18-pixel box, a white check mark when checked, and the label to its right.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Caixa de marcar desenhada à mão.</summary>
public sealed class Marcador : Control
{
    private bool marcado = true;
    public bool Marcado
    {
        get { return marcado; }
        // Invalidating in the setter repaints the control even when the value is changed from
        // code.
        set { marcado = value; Invalidate(); }
    }

    public Marcador(string texto)
    {
        Text = texto;
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Font = Tema.Corpo(9.5f, FontStyle.Regular);
        Click += delegate { Marcado = !Marcado; };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Tema.Qualidade(g);

        // The box is vertically centred, so a height of 24 puts it at y = 3.
        RectangleF a = new RectangleF(1, (Height - 18) / 2f, 18, 18);
        using (GraphicsPath c = Tema.Arredondado(a, 5))
        {
            using (SolidBrush f = new SolidBrush(marcado ? Tema.Gelo2 : Color.FromArgb(160, 20, 30, 48)))
            {
                g.FillPath(f, c);
            }
            using (Pen b = new Pen(marcado ? Tema.Gelo : Tema.LinhaForte))
            {
                g.DrawPath(b, c);
            }
        }

        if (marcado)
        {
            using (Pen ok = new Pen(Color.White, 2f))
            {
                g.DrawLines(ok, new PointF[]
                {
                    new PointF(a.X + 4.5f, a.Y + 9.5f), new PointF(a.X + 7.8f, a.Y + 13f), new PointF(a.X + 13.5f, a.Y + 5.5f)
                });
            }
        }

        // The text starts at x = 28, past the box (1 + 18) plus a gap.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(28, 0, Width - 28, Height), Tema.Texto,
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
}
