/*
 * Tests the updater end to end against a package published into a temporary folder. Each test
 * publishes the sample game from Pacote.Jogo into `dados`, reads the signed manifest back through
 * an Atualizador, then checks and downloads into `destino`. The helpers build a new Atualizador
 * for every step, so nothing carries over in memory between calls. Only what the updater leaves on
 * disk links one call to the next: the hash cache, partial objects in .mtbaixa and the waiting
 * folder. The tests cover selective restores, the hash cache, resuming, corrupt data, cancelling,
 * disk space, the deferred 'h' part, removal of obsolete paths, status parsing, the texture filter
 * and HTTP range downloads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

public class AtualizadorTestes
{
    /// <summary>
    /// Progress callback that ignores every report, passed wherever the updater requires one.
    /// </summary>
    static readonly Progresso Nada = (s, f, t) => { };

    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own game source, publish folder
    /// and install folder.
    /// </summary>
    readonly string jogo = Pacote.Jogo(), dados = Pacote.Temp(), destino = Pacote.Temp();

    /// <summary>
    /// Returns the manifest as the updater downloads and verifies it, so tests work with exactly
    /// what a client would see; extra is passed straight to the publisher.
    /// </summary>
    Manifest Publicar(string extra = "")
    {
        Pacote.Publicar(jogo, dados, extra);
        return new Atualizador(dados, destino).BaixarManifest();
    }

    // Confere e baixa tudo o que falta com um Atualizador novo (como cada abertura do launcher)
    List<ItemManifest> Conferir(Manifest m, out long bytes)
    {
        return new Atualizador(dados, destino).Conferir(m, Nada, out bytes);
    }

    /// <summary>
    /// Runs one check-then-download cycle. In the HD test, naEspera sends the 'h' part to the
    /// waiting folder instead of the game folder.
    /// </summary>
    void Atualizar(Manifest m, bool naEspera = false)
    {
        var a = new Atualizador(dados, destino);
        long bytes;
        a.Baixar(a.Conferir(m, Nada, out bytes), Nada, naEspera);
    }

    string Local(string rel) { return Path.Combine(destino, rel); }

    /// <summary>
    /// Sorting the paths makes the assertions independent of the order the updater returns items
    /// in.
    /// </summary>
    static string[] Caminhos(IEnumerable<ItemManifest> itens) { return itens.Select(i => i.Caminho).OrderBy(c => c).ToArray(); }

    [Fact]
    public void ConferirEBaixarRestauramSoOQueMudou()
    {
        // Rule 'a' on opcoes.txt means the file only has to exist; its content is not compared.
        var m = Publicar("--regra-a Data/opcoes.txt");
        long bytes;
        // On an empty install all five items of the sample game are pending.
        Assert.Equal(5, Conferir(m, out bytes).Count);
        Atualizar(m);
        Assert.Empty(Conferir(m, out bytes));

        // The new text has the same length as the published launcher, so only a content hash can
        // catch the change.
        File.WriteAllText(Local("MuTravesLauncher.exe"), "LAUNCHER");           // mesmo tamanho, outro conteúdo
        File.Delete(Local("Data/Mapas/a.att"));
        File.Delete(Local("Data/Mapas/b.att"));
        File.WriteAllText(Local("Data/HD/grande.bmd"), "trunc");
        File.WriteAllText(Local("Data/opcoes.txt"), "do usuário");            // regra 'a': basta existir
        var faltam = Conferir(m, out bytes);
        // opcoes.txt is not listed even though its content differs, because rule 'a' only requires
        // the file to exist.
        Assert.Equal(new[] { "Data/HD/grande.bmd", "Data/Mapas/a.att", "Data/Mapas/b.att", "MuTravesLauncher.exe" }, Caminhos(faltam));
        // a.att e b.att têm o mesmo conteúdo: a rede conta uma vez
        Assert.Equal(faltam.Where(i => i.Caminho != "Data/Mapas/b.att").Sum(i => i.Transporte), bytes);

        Atualizar(m);
        foreach (string rel in new[] { "MuTravesLauncher.exe", "Data/Mapas/a.att", "Data/Mapas/b.att", "Data/HD/grande.bmd" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(jogo, rel)), File.ReadAllBytes(Local(rel)));
        Assert.Equal("do usuário", File.ReadAllText(Local("Data/opcoes.txt")));
        File.Delete(Local("Data/opcoes.txt"));
        // Once the rule-'a' file is deleted, it is the only pending item.
        Assert.Equal(new[] { "Data/opcoes.txt" }, Caminhos(Conferir(m, out bytes)));

        // a cópia repetida vem do disco: sem o pacote, b.att volta de a.att
        Atualizar(m);
        File.Delete(Local("Data/Mapas/b.att"));
        // Renaming the package makes any package read fail, so b.att can only come back from the
        // identical a.att already on disk; bytes must therefore be 0.
        File.Move(Path.Combine(dados, "pacote1.bin"), Path.Combine(dados, "fora.bin"));
        var a = new Atualizador(dados, destino);
        var pend = a.Conferir(m, Nada, out bytes);
        Assert.Equal(0, bytes);
        a.Baixar(pend, Nada, false);
        Assert.Equal(File.ReadAllBytes(Local("Data/Mapas/a.att")), File.ReadAllBytes(Local("Data/Mapas/b.att")));
    }

    [Fact]
    public void CacheDeHashPoupaArquivoIgualERecalculaOAlterado()
    {
        var m = Publicar();
        Atualizar(m);
        long bytes;
        string arq = Local("Data/opcoes.txt");
        // A fixed UTC time lets the test put back exactly the modification time the cache
        // recorded.
        DateTime quando = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(arq, quando);
        Assert.Empty(Conferir(m, out bytes));
        // mesmo tamanho e mesma data: o cache responde sem reler o arquivo
        File.WriteAllText(arq, "OPCOES");
        File.SetLastWriteTimeUtc(arq, quando);
        // The content changed, but size and time match the cache entry, and the check still
        // reports nothing pending.
        Assert.Empty(Conferir(m, out bytes));
        // data nova: recalcula e acha a diferença
        File.SetLastWriteTimeUtc(arq, quando.AddSeconds(5));
        // With only the time moved by five seconds, the file is hashed again and the real
        // difference shows up.
        Assert.Equal(new[] { "Data/opcoes.txt" }, Caminhos(Conferir(m, out bytes)));
        // The cache file holds entries keyed by the relative path followed by a tab.
        Assert.Contains("Data/opcoes.txt\t", File.ReadAllText(Local("launcher_cache.txt")));
    }

    [Fact]
    public void RetomaParcialRecusaPacoteCorrompidoECancela()
    {
        var m = Publicar();
        // o parcial que retoma é o do primeiro conteúdo do trecho pedido
        var it = m.Itens.OrderBy(i => i.Deslocamento).First();
        byte[] pacote = File.ReadAllBytes(Path.Combine(dados, "pacote1.bin"));
        Directory.CreateDirectory(Path.Combine(destino, ".mtbaixa"));
        // Writes the first half of that item's stored bytes, cut from the package at its offset,
        // as .mtbaixa/<hash>.obj. Baixar is expected to continue from it, and Retomadas counts one
        // resume.
        File.WriteAllBytes(Path.Combine(destino, ".mtbaixa", it.Hash + ".obj"), pacote.Skip((int)it.Deslocamento).Take((int)it.Transporte / 2).ToArray());
        var a = new Atualizador(dados, destino);
        long bytes;
        a.Baixar(a.Conferir(m, Nada, out bytes), Nada, false);
        Assert.Equal(1, a.Retomadas);
        Assert.Equal(File.ReadAllBytes(Path.Combine(jogo, it.Caminho)), File.ReadAllBytes(Local(it.Caminho)));

        // pacote corrompido: InvalidDataException na hora, sem as esperas das novas tentativas
        File.Delete(Local(it.Caminho));
        // Flips one byte a few positions into the first item's stored data.
        pacote[(int)it.Deslocamento + 3] ^= 0xFF;
        File.WriteAllBytes(Path.Combine(dados, "pacote1.bin"), pacote);
        a = new Atualizador(dados, destino);
        var pend = a.Conferir(m, Nada, out bytes);
        var relogio = Stopwatch.StartNew();
        Assert.Throws<InvalidDataException>(() => a.Baixar(pend, Nada, false));
        // The 900 ms bound shows that corrupt data fails at once rather than after retry waits.
        Assert.True(relogio.ElapsedMilliseconds < 900);
        // A failed item leaves no file in the game folder.
        Assert.False(File.Exists(Local(it.Caminho)));

        // With Cancelar set, both checking and downloading throw OperationCanceledException, even
        // for a pending list already prepared.
        a.Cancelar = true;
        Assert.Throws<OperationCanceledException>(() => a.Conferir(m, Nada, out bytes));
        Assert.Throws<OperationCanceledException>(() => a.Baixar(pend, Nada, false));
    }

    [Fact]
    public void ConferirEspacoRecusaQuandoNaoCabe()
    {
        var a = new Atualizador(dados, destino);
        // An item as large as all the space currently free must be refused. The error detail is
        // expected to contain the formatted amount EspacoNecessario computes for the same list.
        var enorme = new ItemManifest { Caminho = "x.bin", Tamanho = Disco.Livre(destino), Hash = new string('0', 64) };
        var e = Assert.Throws<ErroDisco>(() => a.ConferirEspaco(new List<ItemManifest> { enorme }, false));
        Assert.Contains(Formata.Bytes(a.EspacoNecessario(new List<ItemManifest> { enorme }, false)), e.Detalhe);
        // A 10-byte item fits, so no exception is expected.
        a.ConferirEspaco(new List<ItemManifest> { new ItemManifest { Caminho = "x.bin", Tamanho = 10 } }, false);
    }

    [Fact]
    public void ParteHEsperaNaPastaDeEsperaEEntraDepois()
    {
        // --hd marks everything under Data/HD/ as the 'h' part.
        var m = Publicar("--hd Data/HD/");
        string rel = "Data/HD/grande.bmd";
        var a = new Atualizador(dados, destino);
        // Instance a is only used to read state. HdNaEspera turns true after a different instance
        // downloads, so the flag comes from what is on disk and not from fields of this object.
        Assert.False(a.HdNaEspera);
        Atualizar(m, naEspera: true);
        Assert.True(a.HdNaEspera);
        Assert.False(File.Exists(Local(rel)));
        Assert.Equal(File.ReadAllBytes(Path.Combine(jogo, rel)), File.ReadAllBytes(Path.Combine(a.Espera, "hd", rel)));

        // ainda falta no jogo, mas vem da espera: nada pela rede
        long bytes;
        // The file is still missing from the game folder but is supplied from the waiting folder,
        // so the network byte count is 0.
        Assert.Equal(new[] { rel }, Caminhos(Conferir(m, out bytes)));
        Assert.Equal(0, bytes);
        Assert.False(a.HdProntoParaEntrar);

        // EntrarHd returns the number of files moved in, one here, and afterwards the waiting
        // state is gone.
        Assert.Equal(1, new Atualizador(dados, destino).EntrarHd(m));
        Assert.Equal(File.ReadAllBytes(Path.Combine(jogo, rel)), File.ReadAllBytes(Local(rel)));
        Assert.False(a.HdNaEspera);
        Assert.False(a.HdProntoParaEntrar);
        Assert.Empty(Conferir(m, out bytes));
    }

    [Fact]
    public void RemoverObsoletosFicaDentroDoJogo()
    {
        // The removal list mixes a nested file, a file that is also a current item, the whole Data
        // folder and a path that does not exist. The test expects only the first of these to be
        // removed.
        var m = Publicar("--remover Data/Velho/sub/x.txt --remover Data/Mapas/a.att --remover Data --remover Data/nao_existe.txt");
        Atualizar(m);
        Pacote.Escrever(destino, "Data/Velho/sub/x.txt", "lixo");
        // The sibling folder's name begins with the install path. Its "../" entry is added after
        // publishing, so Manifest.Ler never checked it.
        string vizinho = destino + "2";
        Pacote.Escrever(vizinho, "f.txt", "do vizinho");
        m.Remover.Add("../" + Path.GetFileName(vizinho) + "/f.txt");

        // Only x.txt counts as removed, and its emptied parent folders go with it, as the next
        // assertion shows.
        Assert.Equal(1, new Atualizador(dados, destino).RemoverObsoletos(m));
        Assert.False(Directory.Exists(Local("Data/Velho")));
        Assert.True(File.Exists(Local("Data/Mapas/a.att")));
        Assert.True(File.Exists(Path.Combine(vizinho, "f.txt")));
    }

    [Fact]
    public void LerStatusEDesfiltrar()
    {
        // The input has a BOM, CRLF, a comment, a line with an empty key, spaces around '=', an
        // escaped \n and a repeated key in another case. The expected result is two entries: keys
        // match without regard to case, the later value wins, values are trimmed, and "\\n"
        // becomes a newline.
        File.WriteAllText(Path.Combine(dados, "status.txt"), "\uFEFFaberto=1\r\n# comentario\n=sem chave\nmsg = linha 1\\nlinha 2 \naberto=0\n", Encoding.UTF8);
        var d = new Atualizador(dados, destino).LerStatus();
        Assert.Equal(2, d.Count);
        Assert.Equal("0", d["ABERTO"]);
        Assert.Equal("linha 1\nlinha 2", d["msg"]);

        // uma textura (4 bytes + cabeçalho TGA de 8x4 a 32 bits) filtrada pela publicadora
        byte[] tex = new byte[22 + 8 * 4 * 4 + 5];
        // The buffer is 4 + 18 + 8*4*4 + 5 = 155 bytes. The TGA header starts at offset 4, so
        // offsets 16, 18 and 20 hold its width 8, height 4 and 32 bits per pixel.
        tex[16] = 8; tex[18] = 4; tex[20] = 32;
        // Fills the pixel data with a varying pattern so that the filtered form differs from the
        // original.
        for (int i = 22; i < tex.Length; i++) tex[i] = (byte)(i * 7 + i / 32);
        File.WriteAllBytes(Path.Combine(jogo, "ceu.ozt"), tex);
        var it = Publicar("--filtro-u .ozt").Itens.Single(i => i.Caminho == "ceu.ozt");
        Assert.Equal('u', it.Filtro);
        // Cuts the item's stored bytes out of its package and inflates them when Comprimido is
        // positive, which gives the filtered form before any undoing.
        byte[] guardado = File.ReadAllBytes(Path.Combine(dados, it.Pacote)).Skip((int)it.Deslocamento).Take((int)it.Transporte).ToArray();
        if (it.Comprimido > 0)
            using (var z = new DeflateStream(new MemoryStream(guardado), CompressionMode.Decompress))
            using (var ms = new MemoryStream()) { z.CopyTo(ms); guardado = ms.ToArray(); }
        // The stored form differs from the texture, and Desfiltrar restores it in place.
        Assert.NotEqual(tex, guardado);
        Atualizador.Desfiltrar(guardado);
        Assert.Equal(tex, guardado);
        // Ten bytes cannot hold the header, so InvalidDataException is expected.
        Assert.Throws<InvalidDataException>(() => Atualizador.Desfiltrar(new byte[10]));
    }

    [Fact]
    public void BaixaPorHttpComRangeUmaVezCadaConteudo()
    {
        var m = Publicar();
        using (var s = new Servidor(dados))
        {
            // The same updater is pointed at a URL instead of a folder, and the manifest read over
            // HTTP must match the local one.
            var a = new Atualizador(s.Url, destino);
            Assert.Equal(m.Total, a.BaixarManifest().Total);
            long bytes;
            a.Baixar(a.Conferir(m, Nada, out bytes), Nada, false);
            // Each recorded request looks like "/pacote1.bin bytes=a-b", and Substring(19) drops
            // the prefix. Ranges are inclusive, so bytes=0-99 counts 100. The sum must equal the
            // byte count from Conferir, which means each distinct content is fetched once.
            var faixas = s.Pedidos.Where(p => p.StartsWith("/pacote1.bin bytes=")).Select(p => p.Substring(19).Split('-').Select(long.Parse).ToArray());
            Assert.Equal(bytes, faixas.Sum(f => f[1] - f[0] + 1));
        }
        // Every source file must then match its installed copy byte for byte.
        foreach (string arq in Directory.GetFiles(jogo, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(arq), File.ReadAllBytes(Local(arq.Substring(jogo.Length + 1))));
    }
}
