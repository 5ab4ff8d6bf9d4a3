using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Botão desenhado à mão: o principal em ouro, os outros em vidro.</summary>
public sealed class Botao : Control
{
    private readonly bool principal;

    public Botao(string texto, bool principal)
    {
        this.principal = principal;
        Text = texto;
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Font = Tema.Corpo(principal ? 12f : 9.5f, principal ? FontStyle.Bold : FontStyle.Regular);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Tema.Qualidade(g);

        RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        if (principal)
        {
            using (GraphicsPath c = Tema.Arredondado(r, 8))
            using (SolidBrush f = new SolidBrush(Enabled ? Tema.Ouro : Color.FromArgb(90, Tema.Ouro)))
            {
                g.FillPath(f, c);
            }
        }
        else
        {
            Tema.Vidro(g, r, 8);
        }

        Color cor = principal ? Tema.Noite : Tema.Texto;
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, Enabled ? cor : Tema.Apagado,
            TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
