/*
 * Checks the program's localisation and a few helpers it relies on. The source files are scanned
 * for the literal first argument of each T/F call, and each text found must have an Eng, Spn and
 * Vie entry in the embedded textos.json that L.T returns and that keeps the same placeholders.
 * Other tests spot-check translation, culture-aware size and time formatting, how exceptions
 * become user messages, and the disk and version helpers. Every test mutates the static L.Idioma,
 * which each instance restores on disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

// tudo o que depende de L.Idioma fica nesta classe: os testes dela não rodam em paralelo entre si
public class TextosTestes : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this captures the language in effect before
    /// that test, and Dispose puts it back.
    /// </summary>
    readonly string antes = L.Idioma;

    public void Dispose() { L.Idioma = antes; }

    // os textos literais passados a L.T/L.F (e T/F dentro de L) nos fontes do build
    static IEnumerable<string> Literais()
    {
        var fora = new[] { "Atualizador.2.cs", "manifest.2.cs", "fmt.cs" };
        foreach (string arq in Directory.GetFiles(Path.Combine(Pacote.Raiz, "src"), "*.cs").Where(a => !fora.Contains(Path.GetFileName(a))))
        {
            string s = File.ReadAllText(arq);
            // The lookbehind rejects a T or F preceded by a dot or a word character, so calls like
            // x.T( are not matched. For L.T( the match can only start at the L.
            foreach (Match m in Regex.Matches(s, @"(?<![.\w])(?:L\.)?[TF]\("))
            {
                // só o primeiro argumento: até a vírgula ou o fecha-parênteses do mesmo nível
                for (int i = m.Index + m.Length, nivel = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '"')
                    {
                        var lit = Regex.Match(s.Substring(i), @"^""((?:[^""\\]|\\.)*)""");
                        yield return lit.Groups[1].Value.Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\");
                        // Jumps past the whole literal, so brackets or commas inside it are never
                        // counted. The minus one offsets the loop's i++.
                        i += lit.Length - 1;
                    }
                    else if ("([{".IndexOf(c) >= 0) nivel++;
                    else if (")]}".IndexOf(c) >= 0 && nivel-- == 0) break;
                    else if (c == ',' && nivel == 0) break;
                }
            }
        }
    }

    [Fact]
    public void TodoTextoDoProgramaTemTraducaoNosTresIdiomas()
    {
        var textos = Literais().Distinct().ToList();
        // Sanity checks that the scan found known texts, so an empty result cannot pass the loop
        // below vacuously.
        Assert.Contains("Bem-vindo ao MU Traves", textos);
        Assert.Contains("Instalando {0} de {1} • {2}/s • faltam {3}", textos);
        Dictionary<string, object> catalogo;
        using (var r = new StreamReader(typeof(L).Assembly.GetManifestResourceStream("textos.json")))
            catalogo = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.ReadToEnd());
        foreach (string idioma in new[] { "Eng", "Spn", "Vie" })
        {
            L.Idioma = idioma;
            foreach (string pt in textos)
            {
                Assert.True(catalogo.ContainsKey(pt), pt);
                // Catalogue keys are the Portuguese texts, and each value maps a lowercase
                // language code, such as eng, to the translation.
                string t = (string)((Dictionary<string, object>)catalogo[pt])[idioma.ToLowerInvariant()];
                Assert.Equal(t, L.T(pt));
                // os marcadores de formato ficam os mesmos
                Assert.Equal(Regex.Matches(pt, @"\{\d\}").Cast<Match>().Select(x => x.Value).OrderBy(x => x), Regex.Matches(t, @"\{\d\}").Cast<Match>().Select(x => x.Value).OrderBy(x => x));
            }
        }
    }

    [Fact]
    public void TraduzPeloIdiomaEFormataComACulturaDele()
    {
        L.Idioma = "Eng";
        Assert.Equal("Welcome to MU Traves", L.T("Bem-vindo ao MU Traves"));
        // A text with no catalogue entry comes back unchanged.
        Assert.Equal("texto sem entrada", L.T("texto sem entrada"));
        // 1572864 is 1.5 × 1048576, shown as 1.5 MB with one decimal. 2L << 30 is 2 GiB, shown
        // with two decimals. English uses a point, and Spanish and Portuguese use a comma.
        Assert.Equal("1.5 MB of 2.00 GB", L.F("{0} de {1}", Formata.Bytes(1572864), Formata.Bytes(2L << 30)));
        L.Idioma = "Spn";
        Assert.Equal("Bienvenido a MU Traves", L.T("Bem-vindo ao MU Traves"));
        Assert.Equal("Espacio necesario: 1,5 MB", L.F("Espaço necessário: {0}", Formata.Bytes(1572864)));
        L.Idioma = "Vie";
        Assert.Equal("Chào mừng đến với MU Traves", L.T("Bem-vindo ao MU Traves"));
        Assert.Equal("2 phút 5 giây", Formata.Tempo(125));
        Assert.Equal("Dung lượng cần: 1,5", L.F("Espaço necessário: {0}", 1.5));
        L.Idioma = "Por";
        Assert.Equal("Bem-vindo ao MU Traves", L.T("Bem-vindo ao MU Traves"));
        Assert.Equal("1,5 MB", Formata.Bytes(1572864));
        Assert.Equal("512 B", Formata.Bytes(512));
        Assert.Equal("2 KB", Formata.Bytes(2048));
        // A fraction of a second is shown as 1 s. 3725 s is 1 h 2 min 5 s, and the seconds are
        // dropped once hours appear.
        Assert.Equal("1 s", Formata.Tempo(0.2));
        Assert.Equal("1 h 2 min", Formata.Tempo(3725));
    }

    [Fact]
    public void ErroViraMensagemParaOUsuario()
    {
        L.Idioma = "Por";
        // The expected "Libere 3,00 GB" is 5 GiB minus 2 GiB.
        var disco = Disco.SemEspaco("/tmp", 5L << 30, 2L << 30);
        Assert.Equal(disco.Message, L.Erro(disco));
        Assert.Contains("Libere 3,00 GB", disco.Detalhe);
        // An exception passed through L.Nosso comes back from L.Erro with its own message. The
        // lines below map other exception types to fixed localized texts.
        Assert.Equal("nossa", L.Erro(L.Nosso(new Exception("nossa"))));
        Assert.StartsWith("Sem conexão", L.Erro(new WebException("x")));
        Assert.StartsWith("Sem permissão para usar", L.Erro(new UnauthorizedAccessException("x")));
        Assert.StartsWith("Não foi possível ler ou gravar", L.Erro(new IOException("x")));
        // The error code -1 appears as its unsigned hex form, 0xFFFFFFFF.
        Assert.Equal("Erro inesperado (código 0xFFFFFFFF). Os detalhes estão no launcher.log.", L.Erro(new System.Runtime.InteropServices.COMException("x", -1)));
        L.Idioma = "Eng";
        Assert.StartsWith("No connection", L.Erro(new WebException("x")));
    }

    [Fact]
    public void DiscoEVersao()
    {
        Assert.True(Disco.Cheio(new IOException("cheio", unchecked((int)0x80070070))));
        Assert.True(Disco.Cheio(new IOException("cheio", unchecked((int)0x80070027))));
        Assert.False(Disco.Cheio(new IOException("outro", unchecked((int)0x80070020))));
        // The same code on a non-IOException is not treated as a full disk.
        Assert.False(Disco.Cheio(new System.Runtime.InteropServices.COMException("nao e IO", unchecked((int)0x80070070))));

        string pasta = Path.Combine(Pacote.Temp(), "nova");
        // PodeGravar creates the missing folder and leaves nothing inside it.
        Assert.True(Disco.PodeGravar(pasta));
        Assert.Empty(Directory.GetFileSystemEntries(pasta));
        File.WriteAllText(Path.Combine(pasta, "arquivo"), "x");
        // A path below a regular file throws instead of returning false.
        Assert.Throws<IOException>(() => Disco.PodeGravar(Path.Combine(pasta, "arquivo", "sub")));

        Assert.True(Versao.Menor("1.2.6", "1.2.10"));
        // Components compare numerically, so 10 is greater than 9. A missing component counts as
        // equal to 0 but less than 1.
        Assert.False(Versao.Menor("1.10", "1.9"));
        Assert.False(Versao.Menor("1.2", "1.2.0"));
        Assert.True(Versao.Menor("1.2", "1.2.1"));
    }
}
