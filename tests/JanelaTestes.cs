/*
 * Runs the setup with capture options so it saves its welcome window as a PNG after 800 ms and
 * exits by itself; the expected exit code is 1, and the image must be 860x520.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

public class JanelaTestes
{
    [Fact]
    public void CapturaAJanelaDeBoasVindasESaiSozinho()
    {
        string pasta = Pacote.Temp(), home = Pacote.Temp(), png = Path.Combine(home, "tela.png");
        string exe = Pacote.Setup(pasta);
        Pacote.Publicar(Pacote.Jogo(), Path.Combine(pasta, "dados"));

        // fechada pela captura, antes do trabalho: código 1
        Assert.Equal(1, Pacote.Rodar(exe, "/captura=\"" + png + "\" /captura_ms=800", home, 60));
        using (var b = new Bitmap(png))
        {
            Assert.Equal(new Size(860, 520), b.Size);
        }
    }
}
