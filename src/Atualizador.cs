/*
 * Brings a local game folder in line with a signed manifest read from a web address or a plain
 * folder. Conferir hashes the installed files, reusing a size-and-timestamp cache, and returns
 * what is missing. ConferirEspaco checks disk room. Baixar fetches the missing content as byte
 * ranges of pack files, resumes partial objects, unpacks and verifies each one, and copies
 * duplicate content locally. Part 'h' items can wait in a separate folder until EntrarHd moves
 * them in, and RemoverObsoletos deletes paths the manifest marks for removal; the hash cache and
 * prontoPorHash carry state from Conferir into Baixar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// Progresso de uma etapa: texto para a tela, quanto foi feito e o total (bytes ou itens).
public delegate void Progresso(string texto, long feito, long total);

/// Baixa do servidor só o que falta e confere tudo por SHA-256.
public sealed class Atualizador {
    /// <summary>
    /// Either an http/https base address or a local folder path; Web decides which, and every
    /// remote read branches on it.
    /// </summary>
    public readonly string Origem;
    public readonly string Destino;
    /// <summary>
    /// Receives progress and error lines; it defaults to doing nothing, so callers need not set it.
    /// </summary>
    public Action<string> Log = (s) => { };
    /// <summary>
    /// Volatile because another thread sets it; the loops in Conferir and Baixar throw
    /// OperationCanceledException when they see it.
    /// </summary>
    public volatile bool Cancelar;
    /// <summary>
    /// Counts how many times Baixar continued a partial .obj file instead of starting it over.
    /// </summary>
    public int Retomadas;

    // cache "arquivo -> hash", pra não recalcular o que não mudou
    private readonly Dictionary<string, string[]> cache =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tells Baixar and EntrarHd whether CarregarCache already ran in this session.
    /// </summary>
    private bool cacheLido;

    // itens já conferidos nesta rodada: hash -> onde o conteúdo correto está
    private readonly Dictionary<string, string> prontoPorHash =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    string ArqCache { get { return Path.Combine(Destino, "launcher_cache.txt"); } }

    /// <summary>
    /// Holds .obj downloads in progress, the hd subfolder and its readiness marker.
    /// </summary>
    public string Espera { get { return Path.Combine(Destino, ".mtbaixa"); } }

    private string MarcaHdPronto { get { return Path.Combine(Espera, "hd_pronto"); } }

    public Atualizador(string origem, string destino) {
        Origem = origem;
        Destino = destino;

        // .NET ainda abre HTTPS em SSL 3.0/TLS 1.0 por padrão
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // Allows up to eight simultaneous connections per host.
        ServicePointManager.DefaultConnectionLimit = 8;
    }

    public bool Web { get { return Origem.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                || Origem.StartsWith("https://", StringComparison.OrdinalIgnoreCase); } }

    private string Url(string rel) {
        // Escapes each path segment separately so the slashes survive; for example "maps/a b.pak"
        // becomes "maps/a%20b.pak" after the base.
        string baseUrl = Origem.EndsWith("/") ? Origem : Origem + "/";
        string[] partes = rel.Split('/');
        for (int i = 0; i < partes.Length; i++)
            partes[i] = Uri.EscapeDataString(partes[i]);
        return baseUrl + String.Join("/", partes);
    }

    /// Apaga do jogo o que saiu do manifest. Devolve quantos apagou.
    public int RemoverObsoletos(Manifest m) {
        // The trailing separator makes the prefix test below reject a sibling such as "C:\Game2"
        // when the root is "C:\Game".
        string raiz = Path.GetFullPath(Destino).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        HashSet<string> atuais = new HashSet<string>(
            m.Itens.Select(delegate(ItemManifest i) { return i.Caminho.Replace('\\', '/'); }),
            StringComparer.OrdinalIgnoreCase);

        int apagados = 0;
        foreach (string rel0 in m.Remover) {
            string rel = rel0.Replace('\\', '/');

            // se o arquivo continua no manifest, nao e lixo
            if (atuais.Contains(rel)
                || atuais.Any(delegate(string c) {
                       // A removal entry that is a parent folder of a current item is kept too,
                       // since deleting it would take that item with it.
                       return c.StartsWith(rel + "/", StringComparison.OrdinalIgnoreCase); }))
                continue;

            string caminho = Path.GetFullPath(Path.Combine(Destino, rel.Replace('/', '\\')));
            // Resolved paths that land outside the game root, for example through "..", are
            // skipped.
            if (!caminho.StartsWith(raiz, StringComparison.OrdinalIgnoreCase)) continue;

            try {
                // The read-only flag is cleared first because File.Delete fails on read-only
                // files.
                if (File.Exists(caminho))      { File.SetAttributes(caminho, FileAttributes.Normal);
                                                 File.Delete(caminho); apagados++; }
                else if (Directory.Exists(caminho)) { Directory.Delete(caminho, true); apagados++; }
                else continue;

                // Reached only after a delete; paths that don't exist hit the continue above.
                Log("removido (saiu do jogo): " + rel);

                // sobe as pastas que ficaram vazias, ate a raiz do jogo
                for (string pai = Path.GetDirectoryName(caminho);
                     pai != null && pai.Length > raiz.Length && Directory.Exists(pai)
                     && !Directory.EnumerateFileSystemEntries(pai).Any();
                     pai = Path.GetDirectoryName(pai))
                    Directory.Delete(pai);
            } catch (Exception e) { Log("ERRO ao remover " + rel + ": " + e.Message); }
        }
        // Counts removed manifest entries, not the empty parent folders cleaned after them.
        return apagados;
    }

    public byte[] LerRemoto(string rel) {
        // Local mode reads the file directly, turning manifest slashes into backslashes.
        if (!Web) return File.ReadAllBytes(Path.Combine(Origem, rel.Replace('/', '\\')));
        // The tick query makes every request URL distinct, so a cache along the way can't answer
        // with an older copy.
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Url(rel) + "?t=" + DateTime.UtcNow.Ticks);
        r.Timeout = 15000; // 15 s sem dados: conexão meio-aberta não trava mais
        r.ReadWriteTimeout = 15000;
        r.UserAgent = "JalvaToLauncher/" + Versao.Launcher;
        // The whole body is buffered in memory; it is used for small text files such as the
        // manifest, its signature and the status.
        using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
        using (Stream s = resp.GetResponseStream())
        using (MemoryStream ms = new MemoryStream()) {
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }

    public Manifest BaixarManifest() {
        // Manifest.Ler receives the text and its signature bytes together.
        return Manifest.Ler(LerRemoto("manifest.txt"), LerRemoto("manifest.sig"));
    }

    public Dictionary<string, string> LerStatus() {
        Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Reads key=value lines; blank lines, lines starting with # and lines with no key before =
        // are ignored, a later duplicate key wins, and a literal \n in a value becomes a line
        // break.
        string txt = Encoding.UTF8.GetString(LerRemoto("status.txt"));
        foreach (string linha0 in txt.Split('\n')) {
            // Trim also removes the \r of Windows line ends; the BOM strip covers a byte-order
            // mark the decoder left on the first line.
            string linha = linha0.Trim().TrimStart('\uFEFF');
            int eq = linha.IndexOf('=');
            if (linha.Length > 0 && linha[0] != '#' && eq > 0)
                d[linha.Substring(0, eq).Trim()] = linha.Substring(eq + 1).Trim().Replace("\\n", "\n");
        }
        return d;
    }

    // ------------------------------------------------------------------
    private void CarregarCache() {
        // Marked as read even when the file is missing or broken, which leaves an empty cache.
        cacheLido = true;
        cache.Clear();
        try {
            if (!File.Exists(ArqCache)) return;
            foreach (string linha in File.ReadAllLines(ArqCache, Encoding.UTF8)) {
                string[] p = linha.Split('\t');
                // Lines without exactly four tab fields are dropped; the last line for a key wins.
                if (p.Length == 4) cache[p[0]] = p;        // caminho tamanho data hash
            }
        } catch { cache.Clear(); }
    }

    private void SalvarCache() {
        try {
            StringBuilder sb = new StringBuilder();
            foreach (string[] p in cache.Values) sb.Append(String.Join("\t", p)).Append('\n');
            // Written to a .novo file and then moved over, so a crash mid-write leaves the old
            // cache instead of a truncated one.
            File.WriteAllText(ArqCache + ".novo", sb.ToString(), Encoding.UTF8);
            if (File.Exists(ArqCache)) File.Delete(ArqCache);
            File.Move(ArqCache + ".novo", ArqCache);
        } catch { /* cache é só acelerador; se não salvar, paciência */ }
    }

    public static string Sha256(string caminho) {
        // FileShare até do próprio delete: se o arquivo ainda estiver
        // aberto em outro processo, hashear ele não pode tomar
        // "Erro de E/S" no meio do caminho
        using (FileStream f = new FileStream(caminho, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20)) {
            // Hex gives 64 lowercase hex digits.
            return Hex(SHA256.Create().ComputeHash(f));
        }
    }

    private static string Hex(byte[] h) {
        StringBuilder sb = new StringBuilder(64);
        foreach (byte b in h) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Returns null for a missing file, the cached hash when size and last-write time match the
    /// cache entry, the marker "tamanho" when the size differs from the manifest, and otherwise a
    /// fresh SHA-256 that is then cached. Neither null nor the marker can equal a manifest hash, so
    /// callers just compare.
    /// </summary>
    private string HashLocal(string chave, long tamanho, string arq) {
        FileInfo fi = new FileInfo(arq);
        if (!fi.Exists) return null;
        string size = fi.Length.ToString(CultureInfo.InvariantCulture);
        string data = fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);

        string[] e;
        // A cache hit skips the manifest size check; the cached hash alone decides.
        if (cache.TryGetValue(chave, out e) && e[1] == size && e[2] == data) return e[3];

        // This result is not cached, so the next run compares sizes again before hashing.
        if (fi.Length != tamanho) return "tamanho"; // não bate com certeza
        string h = Sha256(arq);
        cache[chave] = new string[] { chave, size, data, h };
        return h;
    }

    /// <summary>
    /// Records a hash already known to be right for a freshly written file, with its current size
    /// and time, so the next Conferir won't rehash it.
    /// </summary>
    private void Anotar(string chave, string arq, string hash) {
        FileInfo fi = new FileInfo(arq);
        cache[chave] = new string[] { chave, fi.Length.ToString(CultureInfo.InvariantCulture),
                                      fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture), hash };
    }

    // ------------------------------------------------------------------
    /// Onde o item fica na pasta do jogo.
    private string Local(ItemManifest it) {
        return Path.Combine(Destino, it.Caminho.Replace('/', '\\'));
    }

    /// Onde um item de stream fica na espera do HD.
    private string NaEspera(ItemManifest it) {
        // Mirrors the game-relative path under Espera\hd.
        return Path.Combine(Espera, "hd", it.Caminho.Replace('/', '\\'));
    }

    private static string ChaveEspera(ItemManifest it) {
        // Cache key for the waiting copy; the prefix keeps it apart from the key of the same
        // item's game path.
        return ".mtbaixa/hd/" + it.Caminho;
    }

    /// Há stream já baixado na espera do HD?
    public bool HdNaEspera { get { return Directory.Exists(Path.Combine(Espera, "hd")); } }

    /// Confere o que já está na pasta do jogo. O que falta vai em `bytes` (rede).
    public List<ItemManifest> Conferir(Manifest m, Progresso p, out long bytes) {
        // Reloaded on every check so entries follow the file on disk; prontoPorHash starts empty
        // each round.
        CarregarCache();
        prontoPorHash.Clear();
        List<ItemManifest> pendentes = new List<ItemManifest>();
        long feitos = 0; int i = 0;
        foreach (ItemManifest it in m.Itens) {
            if (Cancelar) throw new OperationCanceledException();
            string local = Local(it);
            bool ok;

            // Rule 'a' items count as present whenever the file exists, whatever it holds.
            if (it.Regra == 'a') ok = File.Exists(local);   // só existência: não confere o hash
            else {
                ok = HashLocal(it.Caminho, it.Tamanho, local) == it.Hash;
                // A verified file becomes the source for every other item with the same hash, so
                // Baixar copies it instead of downloading.
                if (ok) prontoPorHash[it.Hash] = local;
                else if (it.Parte == 'h' && HashLocal(ChaveEspera(it), it.Tamanho, NaEspera(it)) == it.Hash) {
                    // já baixado na pasta de espera: não refaça, só entre
                    prontoPorHash[it.Hash] = NaEspera(it);
                    // Still pending: Baixar finds the hash in prontoPorHash and copies from the
                    // waiting folder without network, or skips when the target is that same file.
                    ok = false;
                }
            }

            if (!ok) pendentes.Add(it);
            // Progress counts the size of every item, pending or not, against the manifest total.
            feitos += it.Tamanho;
            // Reports every 64 items and at the last one; with 130 items, at 64, 128 and 130.
            if ((++i & 63) == 0 || i == m.Itens.Count)
                p(L.F("Verificando arquivos ({0} de {1})", i, m.Itens.Count), feitos, m.Total);
        }
        SalvarCache();
        bytes = Rede(pendentes);
        return pendentes;
    }

    /// Bytes a baixar: cada conteúdo repetido pela rede vira uma vez só.
    public long Rede(List<ItemManifest> itens) {
        HashSet<string> ja = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long bytes = 0;
        foreach (ItemManifest it in itens)
            if (!prontoPorHash.ContainsKey(it.Hash) && ja.Add(it.Hash)) bytes += it.Transporte;
        return bytes;
    }

    /// Espaço que as entradas ainda vão consumir, com margem pros temporários.
    public long EspacoNecessario(List<ItemManifest> itens, bool naEspera) {
        long aDesempacotar = 0, maiorObj = 0;
        foreach (ItemManifest it in itens) {
            long existente = 0;
            // With naEspera, 'h' items go to the waiting folder, so a game copy of the same file
            // is not counted as already written.
            if (!naEspera || it.Parte != 'h') {
                FileInfo fi = new FileInfo(Local(it));
                if (fi.Exists) existente = fi.Length;
            }
            // parcial da rodada anterior também já está no disco
            aDesempacotar += Math.Max(0, it.Tamanho - existente);
            // The .obj download and its unpacked .part exist at the same time, hence size plus
            // transport.
            maiorObj = Math.Max(maiorObj, it.Tamanho + it.Transporte);
        }
        // Example: items of 100 MB with 40 MB on disk and 30 MB with nothing, the larger having 60
        // MB transport, give 60 + 30 + 160 MB plus the 256 MiB margin.
        return aDesempacotar + maiorObj + (256L << 20);
    }

    public void ConferirEspaco(List<ItemManifest> itens, bool naEspera) {
        if (itens.Count == 0) return;
        long preciso = EspacoNecessario(itens, naEspera);
        long livre = Disco.Livre(Destino);
        Log("espaco: precisa " + preciso + " bytes, livre " + livre);
        // A negative free value from Disco.Livre skips the check.
        if (livre >= 0 && livre < preciso) throw Disco.SemEspaco(Destino, preciso, livre);
    }

    /// Baixa e grava cada item. Entradas iguais são baixadas uma vez só
    /// e copiadas pras outras vagas assim que chegam.
    public void Baixar(List<ItemManifest> itens, Progresso p, bool naEspera) {
        if (!cacheLido) CarregarCache();   // o cache é o "o que já foi conferido"
        // parte 'h' vai pra espera do HD; o resto fica no jogo
        Func<ItemManifest, string> alvo = (x) => (naEspera && x.Parte == 'h') ? NaEspera(x) : Local(x);
        // The cache key follows the same choice as the target path.
        Func<ItemManifest, string> chave = (x) => (naEspera && x.Parte == 'h') ? ChaveEspera(x) : x.Caminho;
        // Total network bytes for progress, counted before Espalhar adds more hashes to
        // prontoPorHash.
        long rede = Rede(itens);
        long feito = 0;
        Stopwatch tempo = Stopwatch.StartNew();

        // conteúdo já no disco do jogo: não consome rede nem é desempacotado
        var grupos = new List<List<ItemManifest>>();
        // Grouping by hash fetches each distinct content once; the group's first item is
        // downloaded and the rest get copies.
        foreach (var g in itens.GroupBy(delegate(ItemManifest x) { return x.Hash; },
                                        StringComparer.OrdinalIgnoreCase)) {
            List<ItemManifest> lista = g.ToList();
            string origem;
            // Hashes already verified on disk are copied right away and never enter the download
            // list.
            if (prontoPorHash.TryGetValue(lista[0].Hash, out origem)) Espalhar(lista, origem, alvo, chave);
            else grupos.Add(lista);
        }
        // cai no mesmo pacote, em sequência: 1 HTTP por grupo de buracos próximos
        grupos.Sort(delegate(List<ItemManifest> x, List<ItemManifest> y) {
            // Ordering by pack and offset puts neighboring ranges side by side for the merge
            // below.
            int c = string.CompareOrdinal(x[0].Pacote, y[0].Pacote);
            return c != 0 ? c : x[0].Deslocamento.CompareTo(y[0].Deslocamento);
        });

        int j = 0, esgotadas = 0;                 // tentativas seguidas sem concluir item
        Directory.CreateDirectory(Espera);
        while (j < grupos.Count) {
            if (Cancelar) throw new OperationCanceledException();
            int fim = j + 1;                      // grupos do mesmo pacote quase colados
            while (fim < grupos.Count && grupos[fim][0].Pacote == grupos[j][0].Pacote) {
                long limite = grupos[fim - 1][0].Deslocamento + grupos[fim - 1][0].Transporte;
                long vaiComecar = grupos[fim][0].Deslocamento;
                // Stops on overlap or a gap over 1 MiB; a previous group at 1000 with transport
                // 500 ends at 1500, so a next one at 1600 joins and one at 1400 does not.
                if (vaiComecar < limite || vaiComecar - limite > (1 << 20)) break;
                fim++;
            }

            ItemManifest ini = grupos[j][0];         // menor deslocamento = primeiro titular
            // Named by hash, so a retry after a drop finds the first group's partial bytes again.
            string obj = Path.Combine(Espera, ini.Hash + ".obj");
            long n = File.Exists(obj) ? new FileInfo(obj).Length : 0;
            // A file as long as the whole object or longer can't be a valid partial, so it starts
            // over.
            if (n >= ini.Transporte) { File.Delete(obj); n = 0; }
            else if (n > 0) { Retomadas++; Log("retomando " + ini.Caminho + " a partir de " + n + " bytes"); }
            ItemManifest ultimo = grupos[fim - 1][0];

            try {
                // One request spans from the resume point to the end of the last merged group.
                using (Stream rs = AbrirTrecho(ini.Pacote, ini.Deslocamento + n,
                                                       ultimo.Deslocamento + ultimo.Transporte - 1)) {
                    long lido = ini.Deslocamento + n;
                    byte[] buf = new byte[1 << 16];
                    for (int k = j; k < fim; k++) {
                        ItemManifest it2 = grupos[k][0];
                        // Only the first group resumes; later groups in the span start at their
                        // own offset.
                        long pula = (it2 == ini) ? n : 0;
                        // Discards the gap bytes between the previous object and this one.
                        Pular(rs, it2.Deslocamento + pula - lido, buf);
                        lido = it2.Deslocamento + pula;

                        string objN = Path.Combine(Espera, it2.Hash + ".obj");
                        long s = it2.Transporte - pula;
                        // Append continues a resumed object; later groups rewrite their .obj from
                        // scratch.
                        using (FileStream fs = new FileStream(objN, it2 == ini ? FileMode.Append : FileMode.Create,
                                                              FileAccess.Write, FileShare.None, 1 << 20)) {
                            long pulado = pula;
                            while (s > 0) {
                                if (Cancelar) throw new OperationCanceledException();
                                int t = rs.Read(buf, 0, (int)Math.Min(buf.Length, s));
                                // A stream that ends early is treated as a dropped connection and
                                // goes to the retry path.
                                if (t <= 0) throw L.Nosso(new IOException(L.F("conexão interrompida em {0}", it2.Caminho)));
                                fs.Write(buf, 0, t);
                                s -= t; lido += t; pulado += t;
                                // Speed divides by at least half a second so early readings don't
                                // spike; remaining time is shown only above 1 byte per second.
                                double dur = Math.Max(0.5, tempo.Elapsed.TotalSeconds),
                                       vel = (feito + pulado) / dur;
                                    string fal = vel > 1 ? Formata.Tempo((rede - feito - pulado) / vel) : "";
                                    p(L.F(Web ? fal.Length > 0 ? "Baixando {0} de {1} • {2}/s • faltam {3}" : "Baixando {0} de {1} • {2}/s"
                                              : fal.Length > 0 ? "Instalando {0} de {1} • {2}/s • faltam {3}" : "Instalando {0} de {1} • {2}/s",
                                         k + 1, grupos.Count, Formata.Bytes((long)vel), fal), feito + pulado, rede);
                            }
                        }

                        // Unpacking deletes objN and throws on a hash or size mismatch, so only
                        // verified content is recorded below.
                        string entrada = Desempacotar(it2, objN, alvo(it2));
                        Anotar(chave(it2), entrada, it2.Hash);
                        // Marks the content as present so later groups and Rede treat it as done.
                        prontoPorHash[it2.Hash] = entrada;
                        feito += it2.Transporte;
                        Espalhar(grupos[k], entrada, alvo, chave);
                        // j moves past each finished group, so a retry restarts at the first
                        // unfinished one and resumes its .obj.
                        j = k + 1;
                        esgotadas = 0;
                        // Saves the cache every 32 finished groups so a crash loses little
                        // verification work.
                        if ((j & 31) == 0) SalvarCache();
                    }
                }
            } catch (Exception ex) {
                // The disk-full error reports the space needed for the unfinished groups only.
                if (Disco.Cheio(ex)) {
                    SalvarCache();              // o que já baixou não se perde
                    throw Disco.SemEspaco(Destino, EspacoNecessario(grupos.Skip(j).Select(delegate(List<ItemManifest> x) { return x[0]; }).ToList(), naEspera), Disco.Livre(Destino));
                }
                if (ex is UnauthorizedAccessException) { SalvarCache(); throw Disco.SemPermissao(Destino); }
                // Cancellation, corrupt data and disk errors are not retried; any other failure is
                // retried up to six times in a row.
                if (ex is OperationCanceledException || ex is InvalidDataException || ex is ErroDisco
                    || ++esgotadas >= 6) { SalvarCache(); throw; }
                Log("queda no pacote " + grupos[j][0].Pacote + " (tentativa " + esgotadas + "): " + ex.Message);
                // Waits 1, 2, 4, 8 and 8 seconds after failures one to five.
                Thread.Sleep(1000 * Math.Min(8, 1 << (esgotadas - 1)));
            }
        }
        SalvarCache();
    }

    /// Põe o mesmo conteúdo em todos os caminhos, via cópia do disco.
    private void Espalhar(List<ItemManifest> lista, string origem, Func<ItemManifest, string> alvo,
                          Func<ItemManifest, string> chave) {
        foreach (ItemManifest it in lista) {
            string dst = alvo(it);
            // The source itself is skipped, since it is already in place.
            if (String.Equals(dst, origem, StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            string tmp = dst + ".part";
            Repetir(delegate { File.Copy(origem, tmp, true); }); // parcial de uma tentativa anterior
            // Only the length is checked; the source was verified by hash already.
            if (new FileInfo(tmp).Length != it.Tamanho)
                throw L.Nosso(new IOException(L.F("cópia incompleta: {0}", it.Caminho)));
            Trocar(tmp, dst);
            // Recorded under the same key choice as Baixar, so the next check trusts the copy.
            Anotar(chave(it), dst, it.Hash);
        }
    }

    /// <summary>
    /// Reads and discards n bytes; zero or negative n does nothing.
    /// </summary>
    private static void Pular(Stream s, long n, byte[] buf) {
        while (n > 0) {
            int t = s.Read(buf, 0, (int)Math.Min(buf.Length, n));
            if (t <= 0) throw L.Nosso(new IOException(L.F("conexão interrompida (faltavam {0} bytes)", n)));
            n -= t;
        }
    }

    private Stream AbrirTrecho(string pacote, long ini, long fim) {
        if (!Web) {
            FileStream f = new FileStream(Path.Combine(Origem, pacote), FileMode.Open,
                                          FileAccess.Read, FileShare.Read, 1 << 20);
            // Local packs are opened and seeked; the end offset isn't enforced, since the caller
            // reads only what it needs.
            f.Seek(ini, SeekOrigin.Begin);
            return f;
        }
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Url(pacote));
        r.Timeout = 15000; // 15 s sem dados: conexão meio-aberta não trava mais
        r.ReadWriteTimeout = 15000;
        r.UserAgent = "JalvaToLauncher/" + Versao.Launcher;
        r.AutomaticDecompression = DecompressionMethods.None; // tem que vir cru pra bater o hash
        // Inclusive byte range, matching the caller's end minus one.
        r.AddRange(ini, fim);
        HttpWebResponse resp = (HttpWebResponse)r.GetResponse();
        Stream corpo = resp.GetResponseStream();
        // A server that ignores the range answers 200 with the whole pack, so the first ini bytes
        // are read and dropped to reach the same position.
        // If that read fails, the response is closed so its pooled connection is released.
        try { if (resp.StatusCode != HttpStatusCode.PartialContent) Pular(corpo, ini, new byte[1 << 16]); }
        catch { resp.Close(); throw; }
        return corpo;
    }

    private string Desempacotar(ItemManifest it, string obj, string dst) {
        Directory.CreateDirectory(Path.GetDirectoryName(dst));
        // Output goes to a .part file and replaces the target only after verification.
        string tmp = dst + ".part";
        string hash;
        try {
            using (SHA256 sha = SHA256.Create()) {
                using (FileStream fin = new FileStream(obj, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                using (Stream raw = it.Comprimido > 0 ? (Stream)new DeflateStream(fin, CompressionMode.Decompress) : fin)
                using (FileStream fout = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                using (CryptoStream cs = new CryptoStream(fout, sha, CryptoStreamMode.Write)) {
                    if (it.Filtro == 'u') {
                        // o filtro precisa do arquivo inteiro na memória
                        byte[] dados = new byte[it.Tamanho];
                        int n = 0, t;
                        while (n < dados.Length && (t = raw.Read(dados, n, dados.Length - n)) > 0) n += t;
                        // A body shorter than Tamanho is rejected here; any bytes past Tamanho are
                        // not read.
                        if (n != dados.Length) throw L.Nosso(new InvalidDataException(L.F("Arquivo corrompido no download: {0}", it.Caminho)));
                        Desfiltrar(dados);
                        cs.Write(dados, 0, dados.Length);
                    } else raw.CopyTo(cs, 1 << 20);
                }
                // sha.Hash is ready because disposing the CryptoStream flushed the final block.
                hash = Hex(sha.Hash);
            }
        } finally { Repetir(delegate { File.Delete(obj); }); } // só o parcial dessa tentativa

        // Both hash and size must match the manifest; otherwise the temp file is deleted and
        // Baixar does not retry this error.
        if (hash != it.Hash || new FileInfo(tmp).Length != it.Tamanho) {
            File.Delete(tmp);
            throw L.Nosso(new InvalidDataException(L.F("Arquivo corrompido no download: {0}", it.Caminho)));
        }
        Trocar(tmp, dst);
        return dst;
    }

    /// Desfaz o filtro: a partir da segunda linha, cada byte SOMA
    /// o byte da linha anterior.
    public static void Desfiltrar(byte[] d) {
        if (d.Length < 22) throw L.Nosso(new InvalidDataException(L.T("textura curta")));
        // Header length is 22 plus byte 4; row length is the 16-bit little-endian value at bytes
        // 16-17 times byte 20 divided by 8.
        int cabec = 22 + d[4];
        int linha = (d[16] | (d[17] << 8)) * (d[20] / 8);
        if (linha <= 0 || cabec > d.Length) throw L.Nosso(new InvalidDataException(L.T("textura sem cabeçalho")));
        // Only whole rows after the header are processed; with header 22, row 16 and 60 bytes, fim
        // is 54 and bytes 38 to 53 each get the byte 16 positions earlier added.
        long fim = cabec + (long)(d.Length - cabec) / linha * linha;
        // Runs forward so each row adds the already restored row above it; the byte sum wraps
        // modulo 256.
        for (long p = cabec + linha; p < fim; p++) d[p] = (byte)(d[p] + d[p - linha]);
    }

    /// <summary>
    /// Clears attributes so a read-only target can be deleted, and retries the delete and move
    /// while the file is locked.
    /// </summary>
    private static void Trocar(string tmp, string dst) {
        Repetir(delegate {
            if (File.Exists(dst)) { File.SetAttributes(dst, FileAttributes.Normal); File.Delete(dst); }
            File.Move(tmp, dst);
        });
    }

    /// Move o que foi baixado com o jogo fechado para a pasta do jogo.
    public int EntrarHd(Manifest m) {
        if (!cacheLido) CarregarCache(); // ler aqui pra nunca gravar cache vazio por cima do populado pela conferencia
        // The marker is written before any move and deleted only after all of them, so
        // HdProntoParaEntrar stays true if this is interrupted.
        File.WriteAllText(MarcaHdPronto, m.Versao);
        int movidos = 0;
        foreach (ItemManifest it in m.Itens.Where(delegate(ItemManifest x) { return x.Parte == 'h'; })) {
            string na = NaEspera(it);
            // Items absent from the waiting folder leave the game folder as it is.
            if (!File.Exists(na)) continue;
            string dst = Local(it);
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            Trocar(na, dst);
            Anotar(it.Caminho, dst, it.Hash);
            // The item is now cached under its game path, so the waiting-folder key is dropped.
            cache.Remove(ChaveEspera(it));
            movidos++;
        }
        SalvarCache(); // o cache reflete o que agora está na pasta do jogo
        // Cleanup failures are ignored; the moves are already done.
        try { Directory.Delete(Path.Combine(Espera, "hd"), true); File.Delete(MarcaHdPronto); } catch { }
        return movidos;
    }

    public bool HdProntoParaEntrar { get { return File.Exists(MarcaHdPronto); } }

    /// <summary>
    /// Retries file actions failing with IOException or UnauthorizedAccessException, 40 attempts
    /// 250 ms apart (about ten seconds), then rethrows; other exceptions pass through at once.
    /// </summary>
    private static void Repetir(Action a) {
        for (int tentativa = 1;; tentativa++) {
            try { a(); return; }
            catch (IOException) { if (tentativa >= 40) throw; }
            catch (UnauthorizedAccessException) { if (tentativa >= 40) throw; }
            Thread.Sleep(250);
        }
    }
}
