/*
 * Tests ConfigJogo's INI and registry settings. Before each test the constructor points the static
 * ConfigJogo.Ini at a config.ini in a new temporary folder and CHAVE at a registry key used only
 * by these tests. Dispose deletes that key tree, so every test starts with an empty file and an
 * empty key. Both fields are static, so these tests depend on xUnit running the tests of one class
 * one after another.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// config.ini pelo stand-in das chamadas INI (libapiwin.so ao lado do exe) e o registro numa chave só dos testes
public class ConfigJogoTestes : IDisposable
{
    /// <summary>
    /// Relative to HKEY_CURRENT_USER, which is where Dispose deletes it.
    /// </summary>
    const string Chave = @"Software\MuTravesTestes\Config";

    public ConfigJogoTestes()
    {
        ConfigJogo.Ini = Path.Combine(Pacote.Temp(), "config.ini");
        ConfigJogo.CHAVE = Chave;
    }

    /// <summary>
    /// Passing false means no exception is thrown when the test never created the key.
    /// </summary>
    public void Dispose() { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(Chave, false); }

    [Fact]
    public void IniLeGravaEApagaComoOWindows()
    {
        // A missing value returns the given default.
        Assert.Equal("padrao", ConfigJogo.Texto("MuGrafico", "Largura", "padrao"));
        ConfigJogo.Gravar("MuGrafico", "Largura", "1600");
        ConfigJogo.Gravar("JalvaTo", "MaxFPS", "144");
        ConfigJogo.Gravar("MuGrafico", "Altura", "900");
        // Section and key lookups ignore case.
        Assert.Equal("1600", ConfigJogo.Texto("mugrafico", "LARGURA", ""));
        Assert.Equal(900, ConfigJogo.Int("MuGrafico", "Altura", 0));
        Assert.Equal("x", ConfigJogo.Texto("MuGrafico", "Falta", "x"));
        Assert.Equal("x", ConfigJogo.Texto("Falta", "Largura", "x"));
        // Writing null deletes the key.
        ConfigJogo.Gravar("MuGrafico", "Largura", null);
        Assert.Equal(-1, ConfigJogo.Int("MuGrafico", "Largura", -1));
        // The deleted key is gone, and sections stay in the order they were first written; blank
        // lines are ignored.
        Assert.Equal(new[] { "[MuGrafico]", "Altura=900", "[JalvaTo]", "MaxFPS=144" }, File.ReadAllLines(ConfigJogo.Ini).Where(l => l.Length > 0));
        ConfigJogo.Gravar("A", "Longo", new string('v', 5000));
        // A 5000-character value reads back cut to 4095 characters.
        Assert.Equal(4095, ConfigJogo.Texto("A", "Longo", "").Length);
    }

    [Fact]
    public void ResolucaoLegadaEEscalaDaHud()
    {
        // In the legacy Resolucao index, 2 gives 1024x768 and 12 gives 1920x1080.
        ConfigJogo.Gravar("MuGrafico", "Resolucao", "2");
        Assert.Equal(new[] { 1024, 768 }, ConfigJogo.Resolucao());
        ConfigJogo.Gravar("MuGrafico", "Resolucao", "12");
        Assert.Equal(new[] { 1920, 1080 }, ConfigJogo.Resolucao());
        ConfigJogo.Gravar("MuGrafico", "EscalaUI", "125");
        // Saving 1920x1080 keeps EscalaUI at 125, while saving 1280x720 resets it to 100.
        ConfigJogo.GravarResolucao(1920, 1080);
        Assert.Equal(new[] { 1920, 1080 }, ConfigJogo.Resolucao());
        Assert.Equal(125, ConfigJogo.Int("MuGrafico", "EscalaUI", 0));
        ConfigJogo.GravarResolucao(1280, 720);
        Assert.Equal(100, ConfigJogo.Int("MuGrafico", "EscalaUI", 0));
    }

    [Fact]
    public void ModosDoDisplay()
    {
        // Monitor is compared with the primary screen bounds, and that size must be among the
        // offered resolutions.
        var tela = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
        int[] m = ConfigJogo.Monitor();
        Assert.Equal(new[] { tela.Width, tela.Height }, m.Take(2));
        Assert.Contains(ConfigJogo.Resolucoes(), r => r[0] == tela.Width && r[1] == tela.Height);
        int[] j = ConfigJogo.JanelaPadrao();
        // The default window must be narrower than the monitor and at least 120 px shorter, unless
        // it is the 1024x768 fallback.
        Assert.True(j[0] < m[0] && j[1] <= m[1] - 120 || j.SequenceEqual(new[] { 1024, 768 }));
    }

    [Fact]
    public void TelaFpsESerrilhado()
    {
        Assert.Equal(0, ConfigJogo.Tela);
        // Any nonzero TelaCheia, such as 7, reads as 1.
        ConfigJogo.Gravar("MuGrafico", "TelaCheia", "7");
        Assert.Equal(1, ConfigJogo.Tela);
        ConfigJogo.Tela = 2;
        Assert.Equal(2, ConfigJogo.Tela);

        Assert.Equal(0, ConfigJogo.Fps);
        // MaxFPS mappings: 144 reads as index 3, 0 as index 5, and negative or non-numeric text as
        // index 0. Setting index 4 writes 240.
        foreach (var c in new[] { Tuple.Create("144", 3), Tuple.Create("0", 5), Tuple.Create("-3", 0), Tuple.Create("abc", 0) })
        {
            ConfigJogo.Gravar("JalvaTo", "MaxFPS", c.Item1);
            Assert.Equal(c.Item2, ConfigJogo.Fps);
        }
        ConfigJogo.Fps = 4;
        Assert.Equal("240", ConfigJogo.Texto("JalvaTo", "MaxFPS", ""));

        // With no MSAA value, the index reads as 3.
        Assert.Equal(3, ConfigJogo.Serrilhado);                       // sem nada: MSAA 4 do jogo
        for (int s = 0; s < ConfigJogo.SERRILHADO.Length; s++)
        {
            ConfigJogo.Serrilhado = s;
            Assert.Equal(s, ConfigJogo.Serrilhado);
        }
        // After the loop the last index is set, and it writes MSAA 8.
        Assert.Equal("8", ConfigJogo.Texto("MuGrafico", "MSAA", ""));
    }

    [Fact]
    public void PerfilGravaAsChavesDoPerfilEEscolhaPerfil()
    {
        // EscalaFonte is not a profile key, since ValorDoPerfil returns -1 for it, and with only
        // that key written Perfil reads as PERFIL_EXTRA.
        ConfigJogo.Gravar("MuOpcoes", "EscalaFonte", "7");
        Assert.Equal(ConfigJogo.PERFIL_EXTRA, ConfigJogo.Perfil);
        // Profile 3 writes Preset "Alto" and sets each profile key in MuGrafico and MuOpcoes to
        // ValorDoPerfil(3, k). EscalaFonte stays at 7.
        ConfigJogo.Perfil = 3;
        Assert.Equal(3, ConfigJogo.Perfil);
        Assert.Equal("Alto", ConfigJogo.Texto("MuGrafico", "Preset", ""));
        foreach (string k in new[] { "Mato", "ArvoresNovas" })
            Assert.Equal(ConfigJogo.ValorDoPerfil(3, k), ConfigJogo.Int("MuGrafico", k, -1));
        foreach (string k in new[] { "Luzes", "CapaFisica", "BrilhoItens", "EfeitosPasse" })
            Assert.Equal(ConfigJogo.ValorDoPerfil(3, k), ConfigJogo.Int("MuOpcoes", k, -1));
        Assert.Equal(-1, ConfigJogo.ValorDoPerfil(3, "EscalaFonte"));
        Assert.Equal(7, ConfigJogo.Int("MuOpcoes", "EscalaFonte", 0));
        // ValorDoPerfil gives -1 where a profile does not set a key, as with profile 0 and Luzes.
        Assert.Equal(0, ConfigJogo.ValorDoPerfil(1, "Mato"));
        Assert.Equal(-1, ConfigJogo.ValorDoPerfil(0, "Luzes"));

        // Assigning PERFIL_EXTRA changes nothing, so the previous profile 3 remains.
        ConfigJogo.Perfil = ConfigJogo.PERFIL_EXTRA;                   // nunca escolha do usuário
        Assert.Equal(3, ConfigJogo.Perfil);
        ConfigJogo.Perfil = 0;
        Assert.Equal(0, ConfigJogo.Perfil);
        // With no MuOpcoes Perfil, the Preset name decides, so "Medio" reads as 2. A stored Perfil
        // of 4 reads as PERFIL_EXTRA.
        ConfigJogo.Gravar("MuOpcoes", "Perfil", null);
        ConfigJogo.Gravar("MuGrafico", "Preset", "Medio");
        Assert.Equal(2, ConfigJogo.Perfil);
        ConfigJogo.Gravar("MuOpcoes", "Perfil", "4");
        Assert.Equal(ConfigJogo.PERFIL_EXTRA, ConfigJogo.Perfil);

        // Seletor(2, false) picks preset 2, and Seletor(0, true) changes one item while keeping
        // it. AplicarAntes applies 2, AplicarDepois(3) leaves 2, and AplicarDepois(0) sets 0.
        // Seletor(0, false) then clears Preset to -1.
        var e = new EscolhaPerfil();
        e.Seletor(2, false);
        e.Seletor(0, true);                                          // mexer num item mantém o preset
        e.AplicarAntes();
        Assert.Equal(2, ConfigJogo.Perfil);
        e.AplicarDepois(3);
        Assert.Equal(2, ConfigJogo.Perfil);
        e.AplicarDepois(0);
        Assert.Equal(0, ConfigJogo.Perfil);
        e.Seletor(0, false);
        Assert.Equal(-1, e.Preset);
    }

    [Fact]
    public void AudioEIdiomaNoRegistro()
    {
        // A raw VolumeLevel of 12 written straight to the registry reads back as 5, while 7 set
        // through the property reads back as 7.
        ConfigJogo.RegGravar("VolumeLevel", 12);
        Assert.Equal(5, ConfigJogo.Volume);
        ConfigJogo.Volume = 7;
        Assert.Equal(7, ConfigJogo.Volume);
        // Music volume is clamped to 0..100.
        ConfigJogo.VolumeMusica = 150;
        Assert.Equal(100, ConfigJogo.VolumeMusica);
        ConfigJogo.VolumeMusica = -3;
        Assert.Equal(0, ConfigJogo.VolumeMusica);

        Assert.Equal(0, ConfigJogo.Idioma);
        // Language index 2 is stored as the text "Spn" and maps back to 2.
        ConfigJogo.Idioma = 2;
        Assert.Equal("Spn", ConfigJogo.RegTexto("LangSelection", null));
        Assert.Equal(2, ConfigJogo.Idioma);
        string pasta = Pacote.Temp();
        Directory.CreateDirectory(Path.Combine(pasta, "Data", "Local", "Eng"));
        // With only Data/Local/Eng present, the installed languages are expected to be indices 0
        // and 1.
        Assert.Equal(new[] { 0, 1 }, ConfigJogo.IdiomasInstalados(pasta));
    }

    [Fact]
    public void LoginCifradoSobreviveAoPadrao()
    {
        // A plaintext password is written first to check that SalvarLogin removes it.
        ConfigJogo.Gravar("AutoLogin", "Password", "em claro");
        // Saving with true clears the plaintext entry and keeps the password in a form that does
        // not contain it, readable through LerSenha. An empty password keeps the one already
        // stored.
        ConfigJogo.SalvarLogin("conta", "segredo", true);
        Assert.Equal("", ConfigJogo.Texto("AutoLogin", "Password", ""));
        Assert.DoesNotContain("segredo", File.ReadAllText(ConfigJogo.Ini));
        Assert.Equal("segredo", ConfigJogo.LerSenha());
        ConfigJogo.SalvarLogin("conta", "", true);                     // senha inalterada
        Assert.Equal("segredo", ConfigJogo.LerSenha());

        ConfigJogo.Perfil = 2;
        ConfigJogo.Tela = 2;
        // Padrao resets profile, screen mode and language ("Por") but keeps the account and the
        // saved password.
        ConfigJogo.Padrao();
        Assert.Equal("conta", ConfigJogo.Conta);
        Assert.Equal("segredo", ConfigJogo.LerSenha());
        Assert.Equal(ConfigJogo.PERFIL_EXTRA, ConfigJogo.Perfil);
        Assert.Equal(0, ConfigJogo.Tela);
        Assert.Equal("Por", ConfigJogo.RegTexto("LangSelection", null));

        // Saving with false drops the stored password, and an empty account clears Conta.
        ConfigJogo.SalvarLogin("conta", "outra", false);
        Assert.False(ConfigJogo.TemSenha);
        Assert.Null(ConfigJogo.LerSenha());
        ConfigJogo.SalvarLogin("", null, true);
        Assert.Equal("", ConfigJogo.Conta);
    }

    [Fact]
    public void ServidorDoJogoDoConfigsXtm()
    {
        string pasta = Pacote.Temp();
        // The 80-byte Configs.xtm holds the host as ASCII at offset 32 and the port as
        // little-endian 16 bits at offset 64: bytes 0x75, 0xAD give 0xAD75, which is 44405.
        byte[] b = new byte[80];
        Encoding.ASCII.GetBytes("jogo.exemplo").CopyTo(b, 32);
        b[64] = 0x75; b[65] = 0xAD;
        Directory.CreateDirectory(Path.Combine(pasta, "Data", "Configs"));
        File.WriteAllBytes(Path.Combine(pasta, "Data", "Configs", "Configs.xtm"), b);
        var s = ConfigJogo.ServidorDoJogo(pasta);
        Assert.Equal("jogo.exemplo", s.Key);
        Assert.Equal(0xAD75, s.Value);
    }
}
