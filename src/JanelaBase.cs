/*
 * Borderless base form that paints a background image, gradient overlays, its own close and
 * minimize buttons and a border, and lets subclasses draw in between through Pintar. Pressing the
 * left button anywhere else drags the window. LerCaptura sets static switches that the constructor
 * reads, so it has to run before any window is built. Those switches place windows off-screen
 * without activation, and can save a PNG of the client area after a delay and then close the
 * window.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class JanelaBase : Form
{
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    /// <summary>
    /// Used together with ReleaseCapture in OnMouseDown to start a native window drag.
    /// </summary>
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

    /// <summary>
    /// May be null, and OnPaint then skips the image.
    /// </summary>
    protected Image Fundo;

    // Espera, em ms, entre mostrar a janela e salvar a captura.
    public static int CapturaMs = 2500;

    // Janela fora da tela, sem barra de tarefas e sem roubar o foco.
    public static bool Discreta;

    // Arquivo .png onde a janela é salva antes de fechar.
    public static string Captura;

    protected readonly Rectangle BtFechar;
    protected readonly Rectangle BtMin;
    protected bool BotoesProprios;          // os botões de fechar/minimizar não são desenhados nem tratados aqui
    private int sobre;                       // 0 nenhum, 1 fechar, 2 minimizar

    /// <summary>
    /// w and h are the client size, and the button rectangles are placed relative to w.
    /// </summary>
    public JanelaBase(int w, int h)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(w, h);
        DoubleBuffered = true;
        // User painting with double buffering keeps the full repaint in OnPaint from flickering.
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
            true);

        BackColor = Tema.Noite;
        ForeColor = Tema.Texto;
        Font = Tema.Corpo(9.5f, FontStyle.Regular);
        Text = "MU Traves";
        Icon = Tema.Icone();

        Fundo = Tema.Recurso("fundo.jpg");

        // Each button is 46x34 in the top-right corner. With w = 640, close covers x 594–639 and
        // minimize covers 548–593.
        BtFechar = new Rectangle(w - 46, 0, 46, 34);
        BtMin = new Rectangle(w - 92, 0, 46, 34);

        if (Discreta)
        {
            StartPosition = FormStartPosition.Manual;
            // Far off-screen, so the window runs without being seen.
            Location = new Point(-6000, -6000);
            ShowInTaskbar = false;
        }

        if (Captura != null)
        {
            // The countdown starts at Shown, so the capture includes the first rendering.
            Shown += delegate
            {
                // A Windows Forms timer ticks on the UI thread, so drawing and Close run on the
                // form's own thread.
                Timer t = new Timer();
                t.Interval = CapturaMs;
                t.Tick += delegate
                {
                    // Stopped first, so the capture happens only once.
                    t.Stop();
                    using (Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
                    {
                        DrawToBitmap(bmp, ClientRectangle);
                        bmp.Save(Captura, ImageFormat.Png);
                    }
                    Close();
                };
                t.Start();
            };
        }
    }

    /// <summary>Lê /captura=arquivo.png, /captura_ms=, /idioma=, /teste e /silencioso.</summary>
    public static void LerCaptura(string[] args)
    {
        foreach (string a in args)
        {
            if (a.StartsWith("/captura=", StringComparison.OrdinalIgnoreCase))
            {
                // 9 is the length of "/captura=". The same pattern gives 12 and 8 below.
                Captura = a.Substring(9);
            }
            else if (a.StartsWith("/captura_ms=", StringComparison.OrdinalIgnoreCase))
            {
                // Int32.Parse throws on a non-numeric value.
                CapturaMs = Int32.Parse(a.Substring(12));
            }
            else if (a.StartsWith("/idioma=", StringComparison.OrdinalIgnoreCase))
            {
                L.Idioma = a.Substring(8);
            }
            else if (a.Equals("/teste", StringComparison.OrdinalIgnoreCase) || a.Equals("/silencioso", StringComparison.OrdinalIgnoreCase))
            {
                Discreta = true;
            }
        }

        // Toda captura é feita com a janela discreta.
        if (Captura != null)
        {
            Discreta = true;
        }
    }

    /// <summary>Em modo discreto a janela aparece sem ser ativada.</summary>
    protected override bool ShowWithoutActivation
    {
        get { return Discreta; }
    }

    /// <summary>Sombra sob a janela sem borda.</summary>
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000;    // CS_DROPSHADOW
            return cp;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        // Hover is forced to 0 when a subclass handles the buttons itself.
        int novo = BotoesProprios ? 0 :
            BtFechar.Contains(e.Location) ? 1 :
            BtMin.Contains(e.Location) ? 2 : 0;

        if (novo != sobre)
        {
            sobre = novo;
            // The 92-pixel width covers both buttons, starting at the minimize button's x.
            Invalidate(new Rectangle(BtMin.X, 0, 92, 34));   // so a area dos botoes
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (sobre != 0)
        {
            sobre = 0;
            Invalidate();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);

        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        if (!BotoesProprios && BtFechar.Contains(e.Location))
        {
            Close();
            return;
        }
        if (!BotoesProprios && BtMin.Contains(e.Location))
        {
            WindowState = FormWindowState.Minimized;
            return;
        }

        // Releasing the capture and sending WM_NCLBUTTONDOWN with HTCAPTION makes the system treat
        // the press as a title-bar drag.
        ReleaseCapture();
        SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
    }

    /// <summary>
    /// Left empty so the background is not cleared separately before OnPaint, which avoids flicker.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // sem fundo próprio: o OnPaint pinta tudo
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Tema.Qualidade(g);

        Rectangle r = ClientRectangle;
        g.Clear(Tema.Noite);

        // arte de fundo (fundo.jpg) cobrindo a janela, alinhada à direita
        if (Fundo != null)
        {
            // Cover scaling uses the larger ratio. For an 800x500 window and a 1600x900 image, z =
            // max(0.5, 0.556) = 0.556, giving 889x500 drawn at x = -89, so the left edge is
            // cropped.
            float z = Math.Max((float)r.Width / Fundo.Width, (float)r.Height / Fundo.Height);
            float cw = Fundo.Width * z, ch = Fundo.Height * z;
            g.DrawImage(Fundo, r.Width - cw, (r.Height - ch) / 2f, cw, ch);
        }

        // Darkens the left side where text sits, fading to transparent between 68% and 100% of the
        // width.
        using (LinearGradientBrush fundo = new LinearGradientBrush(
            r, Color.FromArgb(250, 7, 11, 20), Color.FromArgb(0, 7, 11, 20), LinearGradientMode.Horizontal))
        {
            fundo.InterpolationColors = new ColorBlend
            {
                Colors = new[]
                {
                    Color.FromArgb(250, 7, 11, 20), Color.FromArgb(200, 7, 11, 20),
                    Color.FromArgb(40, 7, 11, 20), Color.FromArgb(0, 7, 11, 20),
                },
                Positions = new[] { 0f, 0.4f, 0.68f, 1f },
            };
            g.FillRectangle(fundo, r);
        }

        // sombra de baixo para o texto principal
        Rectangle baixo = new Rectangle(0, r.Height - 220, r.Width, 220);
        using (LinearGradientBrush b = new LinearGradientBrush(baixo,
            Color.FromArgb(0, 7, 11, 20), Color.FromArgb(245, 7, 11, 20), LinearGradientMode.Vertical))
        {
            g.FillRectangle(b, baixo);
        }

        // brilho azul suave no canto superior direito
        using (GraphicsPath halo = new GraphicsPath())
        {
            // The ellipse starts above the top edge, so only its lower part shows, as a glow in
            // the corner.
            halo.AddEllipse(r.Width * 0.55f, -r.Height * 0.6f, r.Width * 0.90f, r.Height * 1.1f);
            using (PathGradientBrush pgb = new PathGradientBrush(halo))
            {
                pgb.CenterColor = Color.FromArgb(34, 26, 166, 224);
                pgb.SurroundColors = new[] { Color.FromArgb(0, 26, 166, 224) };
                g.FillPath(pgb, halo);
            }
        }

        // Subclass drawing goes over the background and under the buttons, hover highlights and
        // border.
        Pintar(g);

        // botões da caixa
        if (sobre == 1)
        {
            using (SolidBrush b = new SolidBrush(Color.FromArgb(220, 196, 43, 28)))
            {
                g.FillRectangle(b, BtFechar);
            }
        }
        if (sobre == 2)
        {
            using (SolidBrush b = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
            {
                g.FillRectangle(b, BtMin);
            }
        }
        if (!BotoesProprios)
        {
            using (Pen p = new Pen(Tema.Texto, 1.2f))
            {
                // cx and cy are the centre of the 46x34 close button.
                int cx = BtFechar.X + 23, cy = 17;
                g.DrawLine(p, cx - 5, cy - 5, cx + 5, cy + 5);
                g.DrawLine(p, cx - 5, cy + 5, cx + 5, cy - 5);
                g.DrawLine(p, BtMin.X + 18, cy, BtMin.X + 28, cy);
            }
        }

        using (Pen p = new Pen(Tema.LinhaForte))
        {
            // The -1 keeps the border inside the client area.
            g.DrawRectangle(p, 0, 0, r.Width - 1, r.Height - 1);
        }
    }

    protected virtual void Pintar(Graphics g)
    {
    }
}
