/*
 * Runs the built setup executable as a separate process with HOME set to a temporary folder, and
 * checks install, uninstall, failure exit codes and the folder-choice rules. Registro reads the
 * per-user uninstall entry from the XML file the runtime keeps for the registry under that HOME.
 * Ini pulls one key from the installed config.ini, and shortcuts are checked through the text
 * files the shortcut class writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public class InstalacaoTestes
{
    // a entrada de desinstalação (HKCU) do processo rodado com esse HOME, como o Mono a guarda
    static string Registro(string home, string nome)
    {
        // The runtime stores the registry path in lowercase as a values.xml file.
        string v = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/mutraves/values.xml");
        if (!File.Exists(v)) return null;
        var e = XDocument.Load(v).Root.Elements("value").FirstOrDefault(x => (string)x.Attribute("name") == nome);
        // Returns null when the file or the value is absent, which is how a finished uninstall
        // shows up.
        return e == null ? null : e.Value;
    }

    static string Ini(string pasta, string chave)
    {
        // Matches the key in any section. SingleOrDefault throws if it appears twice and gives
        // null if it is absent.
        return File.ReadAllLines(Path.Combine(pasta, "config.ini")).Where(l => l.StartsWith(chave + "=")).Select(l => l.Substring(chave.Length + 1)).SingleOrDefault();
    }

    [Fact]
    public void InstalaEDesinstalaEmSilencio()
    {
        string pacote = Pacote.Temp(), home = Pacote.Temp(), jogo = Pacote.Jogo(), pasta = Path.Combine(home, "Jogos", "MU");
        string exe = Pacote.Setup(pacote);
        Pacote.Publicar(jogo, Path.Combine(pacote, "dados"));
        // One shortcut on the desktop and one written directly under HOME, used as the menu
        // shortcut in this setting.
        string mesa = Path.Combine(home, "Desktop", "MU Traves.lnk"), menu = Path.Combine(home, "MU Traves.lnk");

        // Exit code 0 means success.
        Assert.Equal(0, Pacote.Rodar(exe, "/silencioso \"/pasta=" + pasta + "\"", home));
        foreach (string arq in Directory.GetFiles(jogo, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(arq), File.ReadAllBytes(Path.Combine(pasta, arq.Substring(jogo.Length + 1))));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(pasta, "versao.txt")));
        // The installer writes a windowed size of at least 1024x720 into config.ini.
        Assert.True(int.Parse(Ini(pasta, "Largura")) >= 1024 && int.Parse(Ini(pasta, "Altura")) >= 720);
        Assert.Equal("0", Ini(pasta, "TelaCheia"));
        // The installed uninstaller is a byte-for-byte copy of the setup.
        Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(Path.Combine(pasta, "Desinstalar.exe")));
        Assert.Equal("1.0.0", Registro(home, "DisplayVersion"));
        Assert.Equal(pasta, Registro(home, "InstallLocation"));
        Assert.Contains("TargetPath=" + Path.Combine(pasta, "MuTravesLauncher.exe"), File.ReadAllText(mesa));
        Assert.True(File.Exists(menu));

        Assert.Equal(0, Pacote.Rodar(exe, "/desinstalar /silencioso \"/pasta=" + pasta + "\"", home));
        Assert.False(Directory.Exists(pasta));
        Assert.False(File.Exists(mesa) || File.Exists(menu));
        Assert.Null(Registro(home, "DisplayVersion"));

        // /sematalho skips the desktop shortcut but still creates the other one.
        Assert.Equal(0, Pacote.Rodar(exe, "/silencioso /sematalho \"/pasta=" + pasta + "\"", home));
        Assert.True(File.Exists(menu));
        Assert.False(File.Exists(mesa));
    }

    [Fact]
    public void InstalaEDesinstalaPelaJanela()
    {
        string pacote = Pacote.Temp(), home = Pacote.Temp(), pasta = Path.Combine(home, "MU");
        string exe = Pacote.Setup(pacote);
        Pacote.Publicar(Pacote.Jogo(), Path.Combine(pacote, "dados"));

        // /iniciar /teste run the windowed flow instead of the silent one.
        Assert.Equal(0, Pacote.Rodar(exe, "/iniciar /teste \"/pasta=" + pasta + "\"", home));
        Assert.True(Instalacao.EhInstalacao(pasta));
        Assert.Equal(0, Pacote.Rodar(exe, "/desinstalar /iniciar /teste \"/pasta=" + pasta + "\"", home));
        Assert.False(Directory.Exists(pasta));
    }

    [Fact]
    public void CodigosDeSaidaDasFalhas()
    {
        string pacote = Pacote.Temp(), home = Pacote.Temp(), dados = Path.Combine(pacote, "dados");
        // The expected codes: 4 with no dados folder and no embedded URL, 5 for a target inside
        // the installer package, and 2 for a hash mismatch or a refused uninstall.
        string exe = Pacote.Setup(pacote);
        // sem dados/ e sem URL embutida
        Assert.Equal(4, Pacote.Rodar(exe, "/silencioso \"/pasta=" + Path.Combine(home, "a") + "\"", home));

        Pacote.Publicar(Pacote.Jogo(), dados);
        // pasta dentro do pacote do instalador
        Assert.Equal(5, Pacote.Rodar(exe, "/silencioso \"/pasta=" + Path.Combine(pacote, "jogo") + "\"", home));

        // um byte do pacote alterado: o hash não bate
        byte[] bin = File.ReadAllBytes(Path.Combine(dados, "pacote1.bin"));
        // Flipping the last byte of the package makes the content check fail, and the log records
        // InvalidDataException.
        bin[bin.Length - 1] ^= 0x55;
        File.WriteAllBytes(Path.Combine(dados, "pacote1.bin"), bin);
        Assert.Equal(2, Pacote.Rodar(exe, "/silencioso \"/pasta=" + Path.Combine(home, "b") + "\"", home));
        Assert.Contains("InvalidDataException", Pacote.Log(home));

        // desinstalar uma pasta que não é instalação: recusado, nada apagado
        string outra = Path.Combine(home, "outra");
        Pacote.Escrever(outra, "meu.txt", "meu");
        Assert.Equal(2, Pacote.Rodar(exe, "/desinstalar /silencioso \"/pasta=" + outra + "\"", home));
        Assert.True(File.Exists(Path.Combine(outra, "meu.txt")));
    }

    [Fact]
    public void AjustaUsaSubpastaERecusaOPacote()
    {
        string home = Pacote.Temp(), nova = Path.Combine(home, "nova"), cheia = Path.Combine(home, "cheia"), jogo = Path.Combine(home, "jogo");
        Pacote.Escrever(cheia, "meu.txt", "meu");
        Pacote.Escrever(jogo, "launcher_cache.txt", "");
        // Ajusta trims spaces, quotes and a trailing slash. A non-empty folder gets a subfolder
        // appended, while a folder with launcher_cache.txt is taken as an existing install and
        // kept.
        Assert.Equal(nova, Instalacao.Ajusta(" \"" + nova + "/\" "));
        Assert.Equal(Path.Combine(cheia, "MU Traves"), Instalacao.Ajusta(cheia));
        Assert.Equal(jogo, Instalacao.Ajusta(jogo));
        // A folder under Pacote.Bin is refused with a translated message.
        var e = Assert.Throws<InvalidOperationException>(() => Instalacao.Ajusta(Path.Combine(Pacote.Bin, "MU")));
        Assert.Equal(L.T("Escolha uma pasta fora do pacote de instalação."), L.Erro(e));
        // Desinstalar refuses a folder that is not an installation and names the folder in the
        // message.
        e = Assert.Throws<InvalidOperationException>(() => Instalacao.Desinstalar(cheia, (t, f, n) => { }));
        Assert.Equal(L.F("Esta pasta não é uma instalação do MU Traves:\n{0}", cheia), L.Erro(e));
    }
}
