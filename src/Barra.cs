using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Barra de progresso desenhada à mão; indeterminada, um trecho corre de um lado ao outro.</summary>
public sealed class Barra : Control
{
    private readonly Timer anima = new Timer { Interval = 30 };
    private float passo;                      // posição do trecho animado, 0..1

    private double valor;
    public double Valor
    {
        get { return valor; }
        set { valor = Math.Max(0, Math.Min(1, value)); Invalidate(); }
    }

    private bool indeterminada;
    public bool Indeterminada
    {
        get { return indeterminada; }
        set { indeterminada = value; anima.Enabled = value; Invalidate(); }
    }

    public Barra()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        anima.Tick += delegate { passo = (passo + 0.015f) % 1f; Invalidate(); };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            anima.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Tema.Qualidade(g);

        RectangleF r = new RectangleF(0, 0, Width - 1, Height - 1);
        float raio = Math.Min(4, r.Height / 2);
        using (GraphicsPath c = Tema.Arredondado(r, raio))
        using (SolidBrush f = new SolidBrush(Color.FromArgb(160, 20, 30, 48)))
        {
            g.FillPath(f, c);
        }

        // indeterminada: um trecho de 1/4 da largura; senão, a parte feita
        RectangleF cheio = indeterminada
            ? new RectangleF(r.Width * (passo * 1.25f - 0.25f), 0, r.Width / 4, r.Height)
            : new RectangleF(0, 0, (float)(r.Width * valor), r.Height);
        cheio.Intersect(r);
        if (cheio.Width < 1)
        {
            return;
        }
        using (GraphicsPath c = Tema.Arredondado(cheio, Math.Min(raio, cheio.Width / 2)))
        using (LinearGradientBrush f = new LinearGradientBrush(r, Tema.Gelo2, Tema.Gelo, LinearGradientMode.Horizontal))
        {
            g.FillPath(f, c);
        }
    }
}
