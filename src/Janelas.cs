/*
 * Drives a one-window install or uninstall, plus the command-line entry that chooses between a
 * silent and a windowed run. Main parses switches and sets up the temp-folder log. When an
 * uninstall runs from the folder it must delete, Main relaunches a temporary copy; otherwise it
 * calls Instalacao directly or shows JanelaInstalador. The window moves through a small stage
 * machine: Clique checks the folder, then hands the copy or removal to a background thread whose
 * progress is sent back through Ui and drawn by Pintar. The window's Codigo becomes the process
 * exit code.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// ---------------------------------------------------------------- instalador
public sealed class JanelaInstalador : JanelaBase {
    /// <summary>
    /// Stages run Inicio, then Trabalhando, then Fim on success or Erro on failure; Clique and
    /// Pintar both branch on the current stage.
    /// </summary>
    enum Etapa { Inicio, Trabalhando, Fim, Erro }

    Etapa etapa = Etapa.Inicio;
    readonly bool desinstalar;
    /// <summary>
    /// Starts as the folder given to the constructor and is replaced by the result of
    /// Instalacao.Ajusta whenever the user picks a folder or starts an install.
    /// </summary>
    string pasta;
    string titulo;
    string texto;
    /// <summary>
    /// status and detalhe are only drawn once the stage leaves Inicio.
    /// </summary>
    string status = "";
    string detalhe = "";
    /// <summary>
    /// Bytes the manifest reports as Total; it stays 0 when the manifest cannot be read or when
    /// uninstalling, and 0 also hides the space line in Pintar.
    /// </summary>
    long necessario;

    readonly Botao btPasta = new Botao(L.T("Alterar…"), false);
    readonly Botao btPrincipal;
    readonly Botao btCancelar = new Botao(L.T("Cancelar"), false);
    readonly Marcador mkMesa = new Marcador(L.T("Criar atalho na área de trabalho"));
    readonly Marcador mkAbrir = new Marcador(L.T("Abrir o MU Traves agora"));
    readonly Barra barra = new Barra();

    /// <summary>
    /// Main returns this as the exit code: 1 if the window closes before the work finishes, 0 on
    /// success, 2 on failure.
    /// </summary>
    public int Codigo = 1;

    public JanelaInstalador(string pasta, bool desinstalar) : base(860, 520) {
        this.desinstalar = desinstalar;
        this.pasta = pasta;
        Text = desinstalar ? L.T("Desinstalar MU Traves") : L.T("Instalar MU Traves");

        btPrincipal = new Botao(desinstalar ? L.T("DESINSTALAR") : L.T("INSTALAR"), true);
        btPrincipal.SetBounds(ClientSize.Width - 48 - 230, ClientSize.Height - 96, 230, 58);
        btCancelar.SetBounds(ClientSize.Width - 48 - 230 - 16 - 120, ClientSize.Height - 88, 120, 42);
        btPasta.SetBounds(480, 282, 110, 40);
        mkMesa.SetBounds(48, 352, 360, 26);
        mkAbrir.SetBounds(48, 322, 360, 26);
        // Becomes visible only after a successful install, so the final click can start the
        // launcher.
        mkAbrir.Visible = false;
        barra.SetBounds(48, ClientSize.Height - 58, ClientSize.Width - 96 - 230 - 32, 8);
        barra.Visible = false;

        btPrincipal.Click += (s, e) => Clique();
        btCancelar.Click += (s, e) => Close();
        btPasta.Click += (s, e) => EscolherPasta();

        Controls.AddRange(new Control[] { btPrincipal, btCancelar, btPasta, mkMesa, mkAbrir, barra });

        if (desinstalar) {
            titulo = L.T("Desinstalar o MU Traves");
            texto = L.T("O jogo e todos os arquivos desta pasta serão removidos do computador, junto com os atalhos. Sua conta e seus personagens ficam no servidor e não são afetados.");
            btPasta.Visible = mkMesa.Visible = false;
        } else {
            titulo = L.T("Bem-vindo ao MU Traves");
            texto = L.T("O instalador vai copiar o jogo para o seu computador e criar os atalhos. Depois, é só abrir o MU Traves: o launcher confere as atualizações antes de cada partida.");
            // Any failure here is swallowed and leaves necessario at 0, so the later free-space
            // check then demands only the fixed 512 MiB margin.
            try { necessario = new Atualizador(Instalacao.Fonte, ".").BaixarManifest().Total; } catch { }
        }
    }

    void EscolherPasta() {
        // Opens at the current folder if it exists, otherwise at its parent directory.
        using (var fb = new FolderBrowserDialog { Description = L.T("Escolha onde instalar o MU Traves"),
            SelectedPath = System.IO.Directory.Exists(pasta) ? pasta : System.IO.Path.GetDirectoryName(pasta) }) {
            if (fb.ShowDialog(this) != DialogResult.OK) return;
            // The chosen path goes through Instalacao.Ajusta before it is kept; if that throws,
            // the message is shown and pasta keeps its previous value.
            try { pasta = Instalacao.Ajusta(fb.SelectedPath); Invalidate(); }
            catch (Exception e) { Instalacao.Log("ERRO: " + e); MessageBox.Show(this, L.Erro(e), "MU Traves", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }

    void Clique() {
        // On the final screen the main button only closes the window, after optionally starting
        // the launcher from the install folder; a failed start is ignored.
        if (etapa == Etapa.Fim) {
            if (!desinstalar && mkAbrir.Marcado) {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(pasta, "MuTravesLauncher.exe")) { WorkingDirectory = pasta }); } catch { }
            }
            Close();
            return;
        }
        if (etapa == Etapa.Erro) { Close(); return; }

        // Install-only checks, each of which returns to the start screen with a message: folder
        // adjustment, write permission, then free space.
        if (!desinstalar) {
            try { pasta = Instalacao.Ajusta(pasta); }
            catch (Exception e) { Instalacao.Log("ERRO: " + e); MessageBox.Show(this, L.Erro(e), "MU Traves", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // antes do espaco: essa mensagem ajuda mais
            if (!Disco.PodeGravar(pasta)) { var ef = Disco.SemPermissao(pasta); MessageBox.Show(this, ef.Titulo + "\n\n" + ef.Detalhe, "MU Traves", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            long livre = Livre(pasta);
            // A negative value means free space could not be read, so the check is skipped.
            // Otherwise the drive must hold the manifest total plus 512 MiB; for a 2 GiB game that
            // is 2.5 GiB.
            if (livre >= 0 && livre < necessario + 512L * 1024 * 1024) { MessageBox.Show(this, L.F("Espaço insuficiente em {0}\nNecessário: {1}\nDisponível: {2}", System.IO.Path.GetPathRoot(pasta), Formata.Bytes(necessario), Formata.Bytes(livre)), "MU Traves", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        }

        etapa = Etapa.Trabalhando;
        // The chained assignment disables the main button and hides the cancel, folder and
        // shortcut controls, so the run cannot be restarted or interrupted from the window.
        btPrincipal.Enabled = btCancelar.Visible = btPasta.Visible = mkMesa.Visible = false;
        barra.Visible = true; barra.Indeterminada = true;
        // Read on the UI thread before the worker starts, because the worker must not touch
        // controls directly.
        bool mesa = mkMesa.Marcado;

        var th = new System.Threading.Thread(delegate () {
            // Progress arrives on the worker thread and is posted to the UI. The first call
            // switches the bar from indeterminate to a fraction; 300 MB of 1200 MB gives 0.25, and
            // a zero total gives 0.
            Progresso prog = (s, f, tot) => Ui(delegate {
                barra.Indeterminada = false;
                barra.Valor = tot > 0 ? (double)f / tot : 0;
                status = s; detalhe = L.F("{0} de {1}", Formata.Bytes(f), Formata.Bytes(tot)); Invalidate();
            });
            try {
                // Uninstall uses its own callback, which clears detalhe instead of showing byte
                // counts.
                if (desinstalar) Instalacao.Desinstalar(pasta, (s, f, tot) => Ui(delegate { barra.Indeterminada = false; barra.Valor = tot > 0 ? (double)f / tot : 0; status = s; detalhe = ""; Invalidate(); }));
                else Instalacao.Instalar(pasta, mesa, prog);
                Ui(delegate { etapa = Etapa.Fim; Codigo = 0; barra.Valor = 1;
                    titulo = desinstalar ? L.T("MU Traves removido") : L.T("Instalação concluída");
                    texto = desinstalar ? L.T("O jogo foi removido deste computador. Obrigado por jogar!") : (mesa ? L.T("Tudo pronto. Os atalhos do MU Traves estão no menu Iniciar e na área de trabalho.") : L.T("Tudo pronto. Os atalhos do MU Traves estão no menu Iniciar."));
                    status = desinstalar ? L.T("Desinstalação concluída") : L.T("Instalação concluída");
                    detalhe = desinstalar ? "" : pasta;
                    btPrincipal.Text = L.T("CONCLUIR"); btPrincipal.Enabled = true;
                    mkAbrir.Visible = !desinstalar; Invalidate();
                    // When Discreta is set and Captura is null, the window closes itself on
                    // completion, so Codigo reaches Main without a click.
                    if (Discreta && Captura == null) Close();
                });
            } catch (Exception e) { Instalacao.Log("ERRO: " + e); var d = e is UnauthorizedAccessException ? Disco.SemPermissao(pasta) : e; Ui(delegate {
                etapa = Etapa.Erro; Codigo = 2; barra.Indeterminada = false;
                titulo = desinstalar ? L.T("Não foi possível desinstalar") : L.T("Não foi possível instalar");
                texto = L.Erro(d); status = L.T("Erro"); detalhe = "";
                btPrincipal.Text = L.T("FECHAR"); btPrincipal.Enabled = true; Invalidate();
                if (Discreta && Captura == null) Close(); });
            }
        });
        // A background thread does not keep the process alive if the window is closed mid-run.
        th.IsBackground = true; th.Start();
    }

    /// <summary>
    /// Used by /iniciar; it takes the same path as pressing the main button.
    /// </summary>
    public void Comecar() { Clique(); }

    /// <summary>
    /// Returns -1 when the drive cannot be queried, and both callers treat that as unknown.
    /// </summary>
    static long Livre(string pasta) { try { return new System.IO.DriveInfo(System.IO.Path.GetPathRoot(pasta)).AvailableFreeSpace; } catch { return -1; } }

    /// <summary>
    /// BeginInvoke posts without waiting. Updates that arrive before the handle exists or after the
    /// window is disposed are dropped instead of throwing.
    /// </summary>
    void Ui(Action a) { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); }

    protected override void Pintar(Graphics g) {
        Tema.Marca(g, 44, 24, 30, desinstalar ? L.T("Desinstalação") : L.T("Instalação"));
        using (var f = Tema.Titulo(17)) using (var b = new SolidBrush(Tema.Texto)) g.DrawString(titulo, f, b, 46, 154);
        using (var f = Tema.Corpo(10.5f)) using (var b = new SolidBrush(Tema.Suave))
            g.DrawString(texto, f, b, new RectangleF(48, 194, 470, 80));

        // The folder box shows on the start screen, and for an uninstall it stays up until the
        // final screen.
        if (etapa == Etapa.Inicio || (desinstalar && etapa != Etapa.Fim)) {
            using (var f = Tema.Corpo(8.5f, FontStyle.Bold)) using (var b = new SolidBrush(Tema.Ouro))
                g.DrawString(desinstalar ? L.T("PASTA DO JOGO") : L.T("PASTA DE INSTALAÇÃO"), f, b, 48, 260);
            // caixinha da pasta
            var box = new RectangleF(48, 282, 420, 40);
            Tema.Vidro(g, box, 8);
            using (var f = Tema.Corpo(9.5f)) using (var b = new SolidBrush(Tema.Texto))
                g.DrawString(pasta, f, b, new RectangleF(box.X + 12, box.Y + 11, box.Width - 24, 20), new StringFormat { Trimming = StringTrimming.EllipsisPath, FormatFlags = StringFormatFlags.NoWrap });
            if (!desinstalar && necessario > 0 && etapa == Etapa.Inicio) {
                // Queried again on every repaint, so the free space shown follows folder changes.
                long livre = Livre(pasta);
                using (var f = Tema.Corpo(8.5f)) using (var b = new SolidBrush(Tema.Apagado))
                    g.DrawString(livre >= 0 ? L.F("Espaço necessário: {0}   •   Disponível: {1}", Formata.Bytes(necessario), Formata.Bytes(livre)) : L.F("Espaço necessário: {0}", Formata.Bytes(necessario)),
                        f, b, 48, 326);
            }
        }
        if (etapa != Etapa.Inicio) {
            // The status colour follows the stage: Erro, Ok or plain text.
            using (var f = Tema.Corpo(11.5f, FontStyle.Bold)) using (var b = new SolidBrush(etapa == Etapa.Erro ? Tema.Erro : etapa == Etapa.Fim ? Tema.Ok : Tema.Texto))
                g.DrawString(status, f, b, new RectangleF(46, ClientSize.Height - 112, ClientSize.Width - 96 - 260, 26), new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });
            using (var f = Tema.Corpo(9f)) using (var b = new SolidBrush(Tema.Suave))
                g.DrawString(detalhe, f, b, new RectangleF(47, ClientSize.Height - 86, ClientSize.Width - 96 - 260, 22), new StringFormat { Trimming = StringTrimming.EllipsisPath, FormatFlags = StringFormatFlags.NoWrap });
        }
        using (var f = Tema.Corpo(8f)) using (var b = new SolidBrush(Tema.Apagado))
            g.DrawString(L.F("Instalador {0}", "1.3.0"), f, b, 48, ClientSize.Height - 34);
    }
}

// ---------------------------------------------------------------- programa
internal static class ProgramaInstalador {
    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        JanelaBase.LerCaptura(args);

        string pasta = null;
        bool silencioso = false, desinstalar = false, atalho = true, iniciar = false;
        // Unknown switches are ignored, and a later /pasta= replaces an earlier one; the value is
        // everything after the seven-character prefix.
        foreach (string a in args) {
            if (a.StartsWith("/pasta=", StringComparison.OrdinalIgnoreCase)) pasta = a.Substring(7);
            else if (a.Equals("/silencioso", StringComparison.OrdinalIgnoreCase)) silencioso = true;
            else if (a.Equals("/desinstalar", StringComparison.OrdinalIgnoreCase)) desinstalar = true;
            else if (a.Equals("/sematalho", StringComparison.OrdinalIgnoreCase)) atalho = false;
            else if (a.Equals("/iniciar", StringComparison.OrdinalIgnoreCase)) iniciar = true;
        }

        string exe = System.Reflection.Assembly.GetEntryAssembly().Location;
        string aqui = System.IO.Path.GetDirectoryName(exe);
        string logArq = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MuTraves_Instalador.log");
        // Every log line gets a timestamp; write failures are swallowed so logging cannot stop the
        // run.
        Instalacao.Log = delegate (string s) {
            try { System.IO.File.AppendAllText(logArq, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + "\r\n"); } catch { }
        };

        // desinstalar do jeito do Windows: o processo que apaga uma pasta nao pode estar de pe la dentro.
        if (desinstalar) {
            // Without /pasta= the uninstall targets the folder that holds this executable.
            if (pasta == null) pasta = aqui;
            // Relaunch only when this is not already the temporary copy and it runs from inside
            // the target folder, compared case-insensitively with trailing backslashes removed.
            if (!args.Contains("/temporario")
                && aqui.TrimEnd('\\').Equals(System.IO.Path.GetFullPath(pasta).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) {
                // Ticks keep the copy's name unique in the temp folder.
                string copia = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MuTraves_Desinstalar_" + DateTime.Now.Ticks + ".exe");
                System.IO.File.Copy(exe, copia);
                // The original switches are quoted and passed on, except /pasta=, which is
                // replaced by the resolved folder (trailing backslashes doubled so they don't
                // escape the closing quote) plus /temporario so the copy does not relaunch again.
                var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(copia,
                    string.Join(" ", args.Where(x => !x.StartsWith("/pasta=", StringComparison.OrdinalIgnoreCase)).Select(x => "\"" + x + "\""))
                    + " \"/pasta=" + pasta + new string('\\', pasta.Length - pasta.TrimEnd('\\').Length) + "\" /temporario"));
                // In silent mode the copy's exit code becomes this process's code; otherwise this
                // process exits at once with 0.
                if (silencioso) { p.WaitForExit(); return p.ExitCode; }
                return 0;
            }
        } else if (Instalacao.Fonte.Length == 0) {
            if (!silencioso) MessageBox.Show(L.T("A pasta \"dados\" do instalador não foi encontrada ao lado do MuTraves_Setup.exe.\nExtraia o pacote completo e tente de novo."), "MU Traves", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Code 4 marks a missing data source; the message is skipped in silent mode.
            return 4;
        }

        if (pasta == null) pasta = Instalacao.PastaPadrao;
        if (!desinstalar) {
            // A folder that Ajusta rejects ends the run with code 5.
            try { pasta = Instalacao.Ajusta(pasta); }
            catch (Exception e) { Instalacao.Log("ERRO: " + e.Message); if (!silencioso) MessageBox.Show(L.Erro(e), "MU Traves"); return 5; }
        }

        int cod;
        if (silencioso) {
            // Silent runs pass no-op progress callbacks. Any exception becomes code 2, and
            // permission errors are logged together with the Disco.SemPermissao message.
            try {
                if (desinstalar) Instalacao.Desinstalar(System.IO.Path.GetFullPath(pasta), delegate (string s, long f, long t) { });
                else Instalacao.Instalar(pasta, atalho, delegate (string s, long f, long t) { });
                cod = 0;
            } catch (Exception e) { Instalacao.Log("ERRO: " + (e is UnauthorizedAccessException ? Disco.SemPermissao(pasta).Message + " | " + e : e.ToString())); cod = 2; }
        } else {
            // A named mutex allows one windowed instance; a second one exits immediately with 0.
            using (var m = new System.Threading.Mutex(false, "MuTravesInstalador")) {
                if (!m.WaitOne(0)) return 0;
                // Uninstall gets the full path, so the folder box and the later deletion use an
                // absolute path.
                var j = new JanelaInstalador(desinstalar ? System.IO.Path.GetFullPath(pasta) : pasta, desinstalar);
                if (iniciar) j.Shown += delegate { j.Comecar(); };
                Application.Run(j);
                cod = j.Codigo;
            }
        }
        // a copia do /temporario apaga o exe dela e a pasta que ficou pra tras
        if (args.Contains("/temporario")) {
            // Only a successful uninstall also removes Desinstalar.exe and the folder; rmdir
            // without /s removes the folder only if it is already empty.
            string cleanup = (desinstalar && cod == 0)
                ? " & del /f /q \"" + System.IO.Path.Combine(pasta, "Desinstalar.exe") + "\" & rmdir \"" + pasta + "\""
                : "";
            // Pinging localhost four times waits about three seconds, so this process has exited
            // before cmd deletes its executable.
            var rm = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c ping -n 4 127.0.0.1 >nul" + cleanup + " & del /f /q \"" + exe + "\"");
            rm.CreateNoWindow = true; rm.UseShellExecute = false; rm.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            System.Diagnostics.Process.Start(rm);
        }
        return cod;
    }
}
