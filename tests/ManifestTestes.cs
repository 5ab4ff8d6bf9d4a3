/*
 * Reads the publisher's signed manifest with Manifest.Ler and checks the parsed version, items,
 * totals, removal list and 'h' part. It also checks that identical content is stored once, and
 * that a tampered byte, a missing signature, malformed lines and paths leaving the folder are
 * refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class ManifestTestes
{
    [Fact]
    public void LeOManifestAssinadoPelaPublicadora()
    {
        string dados = Pacote.Temp();
        Pacote.Publicar(Pacote.Jogo(), dados, "--hd Data/HD/ --remover Data/velho.txt");
        // Parses the manifest text together with its detached signature.
        var m = Manifest.Ler(File.ReadAllBytes(Path.Combine(dados, "manifest.txt")), File.ReadAllBytes(Path.Combine(dados, "manifest.sig")));

        Assert.Equal("1.0.0", m.Versao);
        Assert.Equal(5, m.Itens.Count);
        // Total is the sum of the uncompressed sizes.
        Assert.Equal(m.Itens.Sum(i => i.Tamanho), m.Total);
        Assert.Equal(new[] { "Data/velho.txt" }, m.Remover);
        var a = m.Itens.Single(i => i.Caminho == "Data/Mapas/a.att");
        var b = m.Itens.Single(i => i.Caminho == "Data/Mapas/b.att");
        // conteúdo igual: o mesmo trecho do pacote, guardado uma vez, e comprimido
        Assert.Equal(a.Hash, b.Hash);
        Assert.Equal(a.Deslocamento, b.Deslocamento);
        // A Comprimido strictly between 0 and Tamanho marks a compressed entry.
        Assert.True(a.Comprimido > 0 && a.Comprimido < a.Tamanho);
        Assert.Equal('h', m.Itens.Single(i => i.Caminho == "Data/HD/grande.bmd").Parte);
    }

    [Fact]
    public void RecusaByteAlteradoLinhaMalFormadaECaminhoComPontoPonto()
    {
        string dados = Pacote.Temp();
        Pacote.Publicar(Pacote.Jogo(), dados);
        byte[] txt = File.ReadAllBytes(Path.Combine(dados, "manifest.txt")), sig = File.ReadAllBytes(Path.Combine(dados, "manifest.sig"));

        byte[] alterado = (byte[])txt.Clone();
        // Flipping the low bit of the second-to-last byte makes the signature fail, and a null
        // signature is refused too.
        alterado[alterado.Length - 2] ^= 1;
        var e = Assert.Throws<InvalidDataException>(() => Manifest.Ler(alterado, sig));
        Assert.Equal(e.Message, L.Erro(e));
        Assert.Throws<InvalidDataException>(() => Manifest.Ler(txt, null));

        // Index 1 is the first item line after the header.
        string linha = Encoding.UTF8.GetString(txt).Split('\n')[1];
        // Each bad line is signed again, so only the content checks can reject it: a wrong package
        // extension, a missing last field, a path escaping with "..", and an absolute drive path.
        foreach (string ruim in new[] { linha.Replace("\tpacote1.bin\t", "\tpacote1.zip\t"), linha.Substring(0, linha.LastIndexOf('\t')),
                                        linha.Substring(0, linha.LastIndexOf('\t')) + "\tData/../../fora.txt", linha.Substring(0, linha.LastIndexOf('\t')) + "\tC:/fora.txt" })
        {
            byte[] t = Encoding.UTF8.GetBytes("#versao=1\n" + ruim + "\n");
            e = Assert.Throws<InvalidDataException>(() => Manifest.Ler(t, Pacote.Assinar(t)));
            Assert.Equal(e.Message, L.Erro(e));
        }
        // Removal entries are also checked for paths leaving the folder.
        byte[] remover = Encoding.UTF8.GetBytes("#versao=1\n#remover=../fora\n");
        Assert.Throws<InvalidDataException>(() => Manifest.Ler(remover, Pacote.Assinar(remover)));
    }
}
