/*
 * Serves a publish folder over local HTTP, answering Range requests with 206, and uses it to test
 * an online setup that has the server URL embedded. A second test runs the installed uninstaller
 * from inside the install folder. The server records every request path with its Range header, so
 * tests can check which byte ranges were fetched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>Servidor de arquivos em 127.0.0.1 que atende pedidos com Range (206).</summary>
sealed class Servidor : IDisposable
{
    readonly HttpListener http = new HttpListener();
    public readonly string Url;
    public readonly List<string> Pedidos = new List<string>();

    public Servidor(string pasta)
    {
        // Port 0 makes the system pick a free port, which is released again so HttpListener can
        // take the same number.
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port + "/";
        t.Stop();
        http.Prefixes.Add(Url);
        http.Start();
        new Thread(() =>
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                // GetContext throws once the listener is closed, which ends the thread.
                try { c = http.GetContext(); } catch { return; }
                string arq = Path.Combine(pasta, c.Request.Url.AbsolutePath.TrimStart('/'));
                string range = c.Request.Headers["Range"];
                // The lock is needed because tests read Pedidos from another thread.
                lock (Pedidos) Pedidos.Add(c.Request.Url.AbsolutePath + (range == null ? "" : " " + range));
                if (!File.Exists(arq)) { c.Response.StatusCode = 404; c.Response.Close(); continue; }
                byte[] b = File.ReadAllBytes(arq);
                int ini = 0, fim = b.Length - 1;
                if (range != null)
                {
                    // Substring(6) drops "bytes=". An open end means up to the last byte, and the
                    // end is clamped to the file: "bytes=100-" on a 1000-byte file serves 100-999,
                    // which is 900 bytes.
                    string[] r = range.Substring(6).Split('-');
                    ini = int.Parse(r[0]);
                    if (r[1].Length > 0) fim = Math.Min(fim, int.Parse(r[1]));
                    c.Response.StatusCode = 206;
                    c.Response.AddHeader("Content-Range", "bytes " + ini + "-" + fim + "/" + b.Length);
                }
                // Without a Range header the whole file is sent with the default status.
                c.Response.ContentLength64 = fim - ini + 1;
                c.Response.OutputStream.Write(b, ini, fim - ini + 1);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() { http.Close(); }
}

public class OnlineTestes
{
    [Fact]
    public void SetupOnlineInstalaDoEnderecoEmbutidoSemAParteH()
    {
        string jogo = Pacote.Jogo(), dados = Pacote.Temp(), setup = Pacote.Temp(), home = Pacote.Temp(), pasta = Path.Combine(home, "MU");
        Pacote.Publicar(jogo, dados, "--hd Data/HD/");
        using (var s = new Servidor(dados))
        {
            string exe = Pacote.Setup(setup);
            // publicar.py online writes a copy of the setup with the server URL embedded, and that
            // copy replaces the original.
            Pacote.Python("\"" + Path.Combine(Pacote.Stubs, "publicar.py") + "\" online \"" + exe + "\" " + s.Url + " \"" + exe + ".novo\"");
            File.Delete(exe);
            File.Move(exe + ".novo", exe);

            Assert.Equal(0, Pacote.Rodar(exe, "/silencioso \"/pasta=" + pasta + "\"", home));
            // The setup must fetch the package through ranged requests.
            Assert.Contains(s.Pedidos, p => p.StartsWith("/pacote1.bin bytes="));
        }
        foreach (string arq in Directory.GetFiles(jogo, "*", SearchOption.AllDirectories))
        {
            string rel = arq.Substring(jogo.Length + 1), local = Path.Combine(pasta, rel);
            // The online setup leaves the 'h' part out, and every other file must match.
            if (rel.StartsWith("Data/HD/")) Assert.False(File.Exists(local), rel);
            else Assert.Equal(File.ReadAllBytes(arq), File.ReadAllBytes(local));
        }
    }

    [Fact]
    public void DesinstalarDeDentroDaPastaApagaTudo()
    {
        string pacote = Pacote.Temp(), home = Pacote.Temp(), pasta = Path.Combine(home, "MU");
        string exe = Pacote.Setup(pacote);
        Pacote.Publicar(Pacote.Jogo(), Path.Combine(pacote, "dados"));
        Assert.Equal(0, Pacote.Rodar(exe, "/silencioso \"/pasta=" + pasta + "\"", home));

        // Runs the uninstaller from inside the folder it has to delete.
        Assert.Equal(0, Pacote.Rodar(Path.Combine(pasta, "Desinstalar.exe"), "/desinstalar /silencioso", home));
        // a cópia temporária roda o cmd.exe, que espera e apaga o que sobrou, ela inclusive
        for (int i = 0; i < 40 && (Directory.Exists(pasta) || Directory.GetFiles(Path.Combine(home, "tmp"), "*.exe").Any()); i++) Thread.Sleep(500);
        Assert.False(Directory.Exists(pasta));
        Assert.Empty(Directory.GetFiles(Path.Combine(home, "tmp"), "*.exe"));
        Assert.Contains("desinstalado " + pasta, Pacote.Log(home));
    }
}
