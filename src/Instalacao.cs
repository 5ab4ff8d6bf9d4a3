/*
 * Installs and uninstalls the program for the current user. Fonte chooses where the files come
 * from: a dados folder beside the running setup, or else a URL appended to the setup's own
 * executable. Instalar hands that source to Atualizador, which fetches the manifest, works out
 * which items are still needed and downloads them into the target folder. Instalar then writes the
 * version file and the first-run settings, copies the running executable in as the uninstaller,
 * and creates shortcuts and an HKCU uninstall entry. Ajusta normalizes a user-chosen folder before
 * use, and Desinstalar reverses shortcuts, key and files, reporting through the Progresso callback
 * and Log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

public static class Instalacao
{
    /// <summary>
    /// Uninstall entry under HKCU: Instalar creates it and fills in its values, and Desinstalar
    /// deletes the whole tree.
    /// </summary>
    public const string Chave = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MuTraves";
    /// <summary>
    /// EhInstalacao also requires this file, so a folder only counts as an installation once
    /// Instalar has copied the uninstaller into it.
    /// </summary>
    public const string Desinstalador = "Desinstalar.exe";

    public static string Dados
    {
        // Resolved against the running executable's base directory, not the current working
        // directory.
        get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados"); }
    }

    public static string PastaPadrao
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "MU Traves");
        }
    }

    public static string AtalhoMesa
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MU Traves.lnk"); }
    }

    public static string AtalhoMenu
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MU Traves.lnk"); }
    }

    // Fonte dos arquivos da instalação: a cópia troncal ao lado do Setup (dados/).
    // Se ela não existir, um setup obtido on-line traz a URL embutida e a instalação
    // é do repositório. Assim o mesmo código atende aos dois modos.
    private static string fonte;
    public static string Fonte
    {
        // Cached on first read. With no dados folder and no embedded URL it becomes "", which is
        // non-null, so the lookup is not retried and Online is false.
        get { return fonte ?? (fonte = Directory.Exists(Dados) ? Dados : (UrlEmbutida() ?? "")); }
    }

    public static bool Online
    {
        // The case-insensitive "http" prefix also covers https URLs.
        get { return Fonte.StartsWith("http", StringComparison.OrdinalIgnoreCase); }
    }

    // A URL vem anexada ao fim do próprio setup.
    private static string UrlEmbutida()
    {
        try
        {
            // The executable ends with [URL as UTF-8, n bytes][n as a 4-byte Int32][8-byte ASCII
            // marker], so everything is read backwards from the end of the file.
            byte[] b = File.ReadAllBytes(System.Reflection.Assembly.GetEntryAssembly().Location);
            int f = b.Length;
            // Files shorter than 12 bytes cannot hold the length and the marker, and files without
            // the marker carry no URL.
            if (f < 12 || Encoding.ASCII.GetString(b, f - 8, 8) != "MTURL001")
            {
                return null;
            }
            int n = BitConverter.ToInt32(b, f - 12);
            // Limits n to 1..1024. For example, a 5000-byte file with n = 30 holds the URL at
            // bytes 4958 to 4987 (5000 - 12 - 30 = 4958).
            if (n <= 0 || n > 1024)
            {
                return null;
            }
            string u = Encoding.UTF8.GetString(b, f - 12 - n, n);
            // A payload that does not start with http is treated the same as no URL.
            return u.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? u : null;
        }
        catch
        {
            // Any read or decode failure means "no embedded URL".
            return null;
        }
    }

    public static bool EhInstalacao(string pasta)
    {
        // Both the launcher and the uninstaller must be present.
        return File.Exists(Path.Combine(pasta, "MuTravesLauncher.exe")) && File.Exists(Path.Combine(pasta, Desinstalador));
    }

    /// <summary>
    /// Uma pasta não vazia que ainda não é uma instalação ganha uma subpasta "MU Traves";
    /// pastas dentro do pacote de instalação são recusadas.
    /// </summary>
    public static string Ajusta(string pasta)
    {
        // Strips spaces and surrounding quotes from a pasted path, makes it absolute and drops the
        // trailing separator, so that "C:\Jogos\" with its quotes becomes C:\Jogos.
        pasta = Path.GetFullPath(pasta.Trim().Trim('"')).TrimEnd(Path.DirectorySeparatorChar);

        // A folder holding launcher_cache.txt also counts as an existing install, so reinstalling
        // into it does not nest a subfolder.
        bool ja = EhInstalacao(pasta) || File.Exists(Path.Combine(pasta, "launcher_cache.txt"));

        // For example, D:\Games with other content gets the fixed subfolder appended, while an
        // empty or missing folder is used as it is.
        if (Directory.Exists(pasta) && !ja && Directory.EnumerateFileSystemEntries(pasta).Any())
        {
            pasta = Path.Combine(pasta, "MU Traves");
        }

        // The parent of dados, with a trailing separator, so that raiz C:\Setup\ does not match a
        // sibling such as C:\Setup2.
        string raiz = Path.GetFullPath(Path.Combine(Dados, "..")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Appending the separator to pasta lets the package root itself match too, and a
        // manifest.sig in the parent also marks the package.
        if ((pasta + Path.DirectorySeparatorChar).StartsWith(raiz, StringComparison.OrdinalIgnoreCase) ||
            File.Exists(Path.Combine(pasta, "..", "manifest.sig")))
        {
            throw L.Nosso(new InvalidOperationException(L.T("Escolha uma pasta fora do pacote de instalação.")));
        }

        return pasta;
    }

    /// <summary>
    /// No-op default so callers never check for null. Assign it to capture messages, and Instalar
    /// passes it on to Atualizador.
    /// </summary>
    public static Action<string> Log = delegate { };

    /// <summary>
    /// Instala: copia os arquivos do manifest e grava o registro de desinstalação.
    /// A pasta de instalação também passa a ser a pasta de trabalho do launcher.
    /// </summary>
    public static void Instalar(string pasta, bool atalhoMesa, Progresso p)
    {
        // Source and target are fixed here, and every later download step goes through this
        // instance.
        Atualizador a = new Atualizador(Fonte, pasta) { Log = Log };

        p(L.T("Conferindo o pacote de instalação…"), 0, 1);

        // If fetching the manifest throws, the install folder has not been created yet.
        Manifest m = a.BaixarManifest();
        Directory.CreateDirectory(pasta);

        long total;
        // Conferir returns the items still needed and reports the total through the out parameter.
        List<ItemManifest> itens = a.Conferir(m, p, out total);
        if (Online)
        {
            // Online installs leave out the items whose Parte is 'h' and download only the rest.
            itens = itens.Where(i => i.Parte != 'h').ToList();
        }
        Log("instalar " + m.Versao + " em " + pasta + (Online ? " (online, parte basica)" : "") +
            ": " + itens.Count + " de " + m.Itens.Count + " arquivo(s), " + a.Rede(itens) + " bytes de pacote");
        a.Baixar(itens, p, false);

        p(L.T("Finalizando…"), 1, 1);

        // Written only after every download has completed.
        File.WriteAllText(Path.Combine(pasta, "versao.txt"), m.Versao);

        PrimeiraVez(pasta);

        // O desinstalador é a cópia do próprio Setup com /desinstalar
        string origem = System.Reflection.Assembly.GetEntryAssembly().Location;
        string des = Path.Combine(pasta, Desinstalador);
        // Skips the copy when the setup already runs as the uninstaller inside this folder,
        // because File.Copy onto the same path throws.
        if (!String.Equals(origem, des, StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(origem, des, true);
        }

        string launcher = Path.Combine(pasta, "MuTravesLauncher.exe");
        // The Start menu shortcut is always created, and the desktop one only on request.
        Atalho(AtalhoMenu, launcher, pasta);
        if (atalhoMesa)
        {
            Atalho(AtalhoMesa, launcher, pasta);
        }

        // HKCU: vale para o usuário atual
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Chave))
        {
            k.SetValue("DisplayName", "MU Traves");
            k.SetValue("DisplayVersion", m.Versao);
            k.SetValue("Publisher", "MU Traves");
            k.SetValue("DisplayIcon", launcher + ",0");
            k.SetValue("InstallLocation", pasta);
            // The path is quoted so that folders containing spaces still parse.
            k.SetValue("UninstallString", "\"" + des + "\" /desinstalar");
            k.SetValue("QuietUninstallString", "\"" + des + "\" /desinstalar /silencioso");
            // The value is in kilobytes, so 3,145,728 bytes are stored as 3072.
            k.SetValue("EstimatedSize", (int)(m.Total / 1024), RegistryValueKind.DWord);
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        }

        Log("instalado " + m.Versao);
    }

    // Na primeira instalação grava uma resolução de janela padrão e o idioma do instalador.
    private static void PrimeiraVez(string pasta)
    {
        // ConfigJogo reads a static path, so this assignment must come before the reads below for
        // them to target this install's config.ini.
        ConfigJogo.Ini = Path.Combine(pasta, "config.ini");

        // Runs only when neither a width nor a resolution index is stored yet (0 and -1 are the
        // "absent" defaults), so a reinstall keeps the user's choice.
        if (ConfigJogo.Int("MuGrafico", "Largura", 0) == 0 && ConfigJogo.Int("MuGrafico", "Resolucao", -1) < 0)
        {
            int[] tela = ConfigJogo.JanelaPadrao();
            ConfigJogo.GravarResolucao(tela[0], tela[1]);
            ConfigJogo.Tela = 0;

            int[] m = ConfigJogo.Monitor();
            Log("monitor " + m[0] + "x" + m[1] + ": janela " + tela[0] + "x" + tela[1]);
        }

        int idioma = Array.IndexOf(ConfigJogo.IDIOMAS, L.Idioma);
        // Sets the language only if none has been saved yet and the installer's language is among
        // the installed ones.
        if (ConfigJogo.RegTexto("LangSelection", null) == null && ConfigJogo.IdiomasInstalados(pasta).Contains(idioma))
        {
            ConfigJogo.Idioma = idioma;
        }
    }

    /// <summary>Atalho .lnk via WScript.Shell (COM).</summary>
    private static void Atalho(string lnk, string alvo, string pasta)
    {
        // Late-bound COM through dynamic, so no interop assembly is referenced.
        dynamic sh = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        // The .lnk file is written to disk only by Save.
        dynamic a = sh.CreateShortcut(lnk);

        a.TargetPath = alvo;
        a.WorkingDirectory = pasta;
        // ",0" selects the first icon resource of the launcher.
        a.IconLocation = alvo + ",0";
        a.Description = "MU Traves";
        a.Save();
    }

    /// <summary>
    /// Desinstala: apaga atalhos, chave de registro e todos os arquivos da pasta.
    /// </summary>
    public static void Desinstalar(string pasta, Progresso p)
    {
        // Refuses any folder without both the launcher and the uninstaller, so a wrong path cannot
        // lead to the recursive delete below.
        if (!EhInstalacao(pasta))
        {
            throw L.Nosso(new InvalidOperationException(L.F("Esta pasta não é uma instalação do MU Traves:\n{0}", pasta)));
        }

        string[] atalhos = { AtalhoMesa, AtalhoMenu };
        foreach (string a in atalhos)
        {
            try { if (File.Exists(a)) File.Delete(a); } catch { }
        }

        // false makes the call silent when the key is already missing.
        try { Registry.CurrentUser.DeleteSubKeyTree(Chave, false); } catch { }

        // The file list is taken once, before anything is deleted.
        string[] todos = Directory.GetFiles(pasta, "*", SearchOption.AllDirectories);

        int f = 0;
        foreach (string arq in todos)
        {
            try
            {
                // Clears read-only and similar attributes so the delete can succeed.
                File.SetAttributes(arq, FileAttributes.Normal);
                File.Delete(arq);
            }
            catch (Exception e)
            {
                // A file that cannot be deleted is logged and skipped, and removal continues.
                Log("nao apagou " + arq + ": " + e.Message);
            }

            f++;
            // Reports every 256 files and at the last one, so 600 files report at 256, 512 and
            // 600.
            if ((f & 0xFF) == 0 || f == todos.Length)
            {
                p(L.F("Removendo arquivos ({0} de {1})", f, todos.Length), f, todos.Length);
            }
        }

        // Longest paths first, so children are removed before their parents. Directory.Delete is
        // non-recursive, so folders that still hold skipped files stay in place.
        foreach (string d in Directory.GetDirectories(pasta, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length))
        {
            try { Directory.Delete(d); } catch { }
        }
        try { Directory.Delete(pasta); } catch { }

        Log("desinstalado " + pasta);
    }
}
