/*
 * Brings a game folder up to date with a manifest, reading from an http/https site or from a local
 * folder. Conferir loads a size/time/hash cache, checks each manifest item on disk, records in
 * prontoPorHash which local file already holds each hash, and returns the missing items with a
 * network byte estimate. Baixar then copies items whose content is already local, and streams the
 * rest out of package files in byte ranges into partial .obj files under .mtbaixa, unpacking and
 * verifying each one before moving it into place. Items of part 'h' can be staged under
 * .mtbaixa/hd and moved in later by EntrarHd. Conferir should run before Baixar in the same
 * instance, because Baixar and Rede rely on the prontoPorHash it fills.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

// Atualiza a pasta do jogo a partir de um site (http/https) ou de uma pasta local.
public sealed class Atualizador
{
    /// <summary>
    /// Origem is either a URL or a folder path; Web decides which, and every read goes through
    /// LerRemoto or AbrirTrecho accordingly.
    /// </summary>
    public readonly string Origem, Destino;
    /// <summary>
    /// Volatile so that another thread can set it; it is polled between items and before every
    /// buffer read, and leads to OperationCanceledException.
    /// </summary>
    public volatile bool Cancelar;
    /// <summary>
    /// Counts ranges that resumed from a partial .obj file; nothing here resets it.
    /// </summary>
    public int Retomadas;
    /// <summary>
    /// Defaults to an empty delegate, so callers never need a null check.
    /// </summary>
    public Action<string> Log = delegate { };

    private string ArqCache { get { return Path.Combine(Destino, "launcher_cache.txt"); } }
    /// <summary>
    /// Staging folder holding partial downloads named by hash plus ".obj", the "hd" subfolder for
    /// staged part 'h' files, and the ready marker.
    /// </summary>
    public string Espera { get { return Path.Combine(Destino, ".mtbaixa"); } }
    private string MarcaHdPronto { get { return Path.Combine(Espera, "hd_pronto"); } }
    /// <summary>
    /// Keyed by relative path, or by ChaveEspera for staged files; each value has exactly four
    /// fields: key, size, last write ticks in UTC, and hex SHA-256.
    /// </summary>
    private readonly Dictionary<string, string[]> cache = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a content hash to a local file already known to hold it, so repeats are copied instead
    /// of downloaded.
    /// </summary>
    private readonly Dictionary<string, string> prontoPorHash = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private bool cacheLido;

    public Atualizador(string origem, string destino)
    {
        Origem = origem;
        Destino = destino;
        // Both settings are process-wide: TLS 1.2 is added to whatever protocols are already
        // enabled, and the connection limit affects every endpoint.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        ServicePointManager.DefaultConnectionLimit = 8;
    }

    public bool Web
    {
        get { return Origem.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || Origem.StartsWith("https://", StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Escapes each path segment on its own and keeps the slashes, so "mods/a b.pak" becomes
    /// "mods/a%20b.pak"; Origem itself is not escaped.
    /// </summary>
    private string Url(string rel)
    {
        string baseUrl = Origem.EndsWith("/") ? Origem : Origem + "/";
        string[] partes = rel.Split('/');
        for (int i = 0; i < partes.Length; i++)
        {
            partes[i] = Uri.EscapeDataString(partes[i]);
        }

        return baseUrl + string.Join("/", partes);
    }

    /// <summary>
    /// In folder mode, forward slashes become backslashes before the file is read. In web mode, the
    /// whole response is buffered in memory, with 15 second connect and read timeouts.
    /// </summary>
    public byte[] LerRemoto(string rel)
    {
        if (!Web)
        {
            return File.ReadAllBytes(Path.Combine(Origem, rel.Replace('/', '\\')));
        }

        // The changing ticks query gives every request a distinct URL, which keeps intermediate
        // caches from answering with an older copy.
        HttpWebRequest q = (HttpWebRequest)WebRequest.Create(Url(rel) + "?t=" + DateTime.UtcNow.Ticks);
        q.Timeout = 15000;
        q.ReadWriteTimeout = 15000;
        q.UserAgent = "JalvaToLauncher/" + Versao.Launcher;
        using (HttpWebResponse r = (HttpWebResponse)q.GetResponse())
        using (Stream s = r.GetResponseStream())
        using (MemoryStream m = new MemoryStream())
        {
            s.CopyTo(m);
            return m.ToArray();
        }
    }

    public Manifest BaixarManifest()
    {
        return Manifest.Ler(LerRemoto("manifest.txt"), LerRemoto("manifest.sig"));
    }

    /// <summary>
    /// Parses key=value lines. Lines that are blank, start with '#', have no '=' or start with '='
    /// are skipped; a later duplicate key overwrites an earlier one. A literal backslash-n in a
    /// value becomes a real newline, so "aviso = a\nb" yields key "aviso" with a two-line value.
    /// </summary>
    public Dictionary<string, string> LerStatus()
    {
        Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string txt = Encoding.UTF8.GetString(LerRemoto("status.txt"));
        foreach (string raw in txt.Split('\n'))
        {
            // Trim does not remove the byte order mark, so it is stripped separately; otherwise
            // the first key would carry it.
            string l = raw.Trim().TrimStart('\uFEFF');
            int i = l.IndexOf('=');
            if (l.Length > 0 && l[0] != '#' && i > 0)
            {
                d[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim().Replace("\\n", "\n");
            }
        }

        return d;
    }

    /// <summary>
    /// Sets cacheLido before reading, so a missing or unreadable file still counts as loaded and is
    /// not retried. Lines without exactly four tab-separated fields are ignored, and any exception
    /// leaves the cache empty, which only means files get hashed again.
    /// </summary>
    private void CarregarCache()
    {
        cacheLido = true;
        cache.Clear();
        try
        {
            if (!File.Exists(ArqCache))
            {
                return;
            }

            foreach (string l in File.ReadAllLines(ArqCache, Encoding.UTF8))
            {
                string[] p = l.Split('\t');
                if (p.Length == 4)
                {
                    cache[p[0]] = p;
                }
            }
        }
        catch
        {
            cache.Clear();
        }
    }

    /// <summary>
    /// Writes to a ".novo" file first and then replaces the old cache, so a failed write leaves the
    /// previous file intact. Errors are swallowed, since the cache only saves rehashing.
    /// </summary>
    private void SalvarCache()
    {
        try
        {
            StringBuilder sb = new StringBuilder();
            foreach (string[] p in cache.Values)
            {
                sb.Append(string.Join("\t", p)).Append('\n');
            }

            File.WriteAllText(ArqCache + ".novo", sb.ToString(), Encoding.UTF8);
            if (File.Exists(ArqCache))
            {
                File.Delete(ArqCache);
            }

            File.Move(ArqCache + ".novo", ArqCache);
        }
        catch
        {
        }
    }

    public static string Sha256(string caminho)
    {
        // The share flags let other handles keep writing to or deleting the file while it is
        // hashed, and the 1 MiB buffer cuts down on read calls for large files.
        using (FileStream fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024))
        using (SHA256 sha = SHA256.Create())
        {
            return Hex(sha.ComputeHash(fs));
        }
    }

    private static string Hex(byte[] h)
    {
        StringBuilder sb = new StringBuilder(64);
        foreach (byte b in h)
        {
            sb.Append(b.ToString("x2"));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns null for a missing file. It returns the cached hash when the recorded size and UTC
    /// write ticks both match. It returns the marker "tamanho" when the size differs from the
    /// manifest size, without hashing; that marker is not a hex digest. Otherwise it hashes the
    /// file and caches the result. A size mismatch is not cached, so it is checked again each time.
    /// </summary>
    private string HashLocal(string chave, long tamanho, string arq)
    {
        FileInfo fi = new FileInfo(arq);
        if (!fi.Exists)
        {
            return null;
        }

        string tam = fi.Length.ToString(System.Globalization.CultureInfo.InvariantCulture), data = fi.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string[] p;
        if (cache.TryGetValue(chave, out p) && p[1] == tam && p[2] == data)
        {
            return p[3];
        }

        if (fi.Length != tamanho)
        {
            return "tamanho";
        }

        string h = Sha256(arq);
        cache[chave] = new string[] { chave, tam, data, h };
        return h;
    }

    /// <summary>
    /// Records the file's current size and write time with a hash already verified, so the next
    /// Conferir takes the cache hit instead of rehashing.
    /// </summary>
    private void Anotar(string chave, string arq, string hash)
    {
        FileInfo fi = new FileInfo(arq);
        cache[chave] = new string[]
        {
            chave, fi.Length.ToString(System.Globalization.CultureInfo.InvariantCulture), fi.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture), hash
        };
    }

    private string Local(ItemManifest it)
    {
        return Path.Combine(Destino, it.Caminho.Replace('/', '\\'));
    }

    private string NaEspera(ItemManifest it)
    {
        return Path.Combine(Espera, "hd", it.Caminho.Replace('/', '\\'));
    }

    /// <summary>
    /// Uses forward slashes and the ".mtbaixa/hd/" prefix, so staged entries never collide with
    /// game-path keys in the same cache.
    /// </summary>
    private static string ChaveEspera(ItemManifest it)
    {
        return ".mtbaixa/hd/" + it.Caminho;
    }

    public bool HdNaEspera
    {
        get { return Directory.Exists(Path.Combine(Espera, "hd")); }
    }

    // Le o que esta no PC; nenhum arquivo baixado aqui.
    // Tambem diz quanto disso ainda precisa ser baixado.
    public List<ItemManifest> Conferir(Manifest m, Progresso p, out long bytes)
    {
        // The cache is reloaded from disk on every check, and prontoPorHash is rebuilt from
        // scratch, so entries left from an earlier run cannot point to files that have since
        // changed.
        CarregarCache();
        prontoPorHash.Clear();
        List<ItemManifest> faltando = new List<ItemManifest>();
        long lidos = 0;
        int itemIdx = 0;
        foreach (ItemManifest it in m.Itens)
        {
            if (Cancelar)
            {
                throw new OperationCanceledException();
            }

            string f = Local(it);
            bool ok;
            if (it.Regra == 'a')
            {
                // Rule 'a' items only need to exist; their content is never compared, so they
                // never become copy sources.
                ok = File.Exists(f);
            }
            else
            {
                ok = HashLocal(it.Caminho, it.Tamanho, f) == it.Hash;
                if (ok)
                {
                    prontoPorHash[it.Hash] = f;
                }
                else if (it.Parte == 'h' && HashLocal(ChaveEspera(it), it.Tamanho, NaEspera(it)) == it.Hash)
                {
                    // Ja esta na espera: serve de origem para copia, mas o item continua faltando.
                    prontoPorHash[it.Hash] = NaEspera(it);
                    ok = false;
                }
            }

            if (!ok)
            {
                faltando.Add(it);
            }

            // Progress advances by manifest size whether or not the file was hashed. ((++itemIdx &
            // 63) == 0) is true on multiples of 64, so with 130 items updates fire at 64, 128 and
            // 130.
            lidos += it.Tamanho;
            // Atualiza o progresso a cada 64 itens e no ultimo.
            if ((++itemIdx & 63) == 0 || itemIdx == m.Itens.Count)
                p(L.F("Verificando arquivos ({0} de {1})", itemIdx, m.Itens.Count), lidos, m.Total);
        }

        SalvarCache();
        // The estimate is taken after prontoPorHash is complete, so staged and duplicated content
        // is excluded.
        bytes = Rede(faltando);
        return faltando;
    }

    // What HTTP actually fetches. One physical asset can appear several times in
    // the manifest; after its first archive download the rest are local byte
    // copies, so the estimate must not keep counting those repeats.
    public long Rede(List<ItemManifest> itens)
    {
        // Example: three missing items share hash H with Transporte 500, and a fourth has a hash
        // already in prontoPorHash, so the total is 500.
        HashSet<string> rede = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (ItemManifest it in itens)
        {
            if (!prontoPorHash.ContainsKey(it.Hash) && rede.Add(it.Hash))
            {
                total += it.Transporte;
            }
        }

        return total;
    }

    // Baixa so o que falta. Com `naEspera`, os arquivos da parte 'h' vao para a pasta de espera.
    public void Baixar(List<ItemManifest> itens, Progresso p, bool naEspera)
    {
        // When Conferir has not run, prontoPorHash is still empty, so every group is downloaded
        // rather than copied.
        if (!cacheLido)
        {
            CarregarCache();
        }

        // alvo gives the destination path and chave the matching cache key; both switch to staging
        // only for part 'h' items when naEspera is set.
        Func<ItemManifest, string> alvo = delegate(ItemManifest x) { return naEspera && x.Parte == 'h' ? NaEspera(x) : Local(x); };
        Func<ItemManifest, string> chave = delegate(ItemManifest x) { return naEspera && x.Parte == 'h' ? ChaveEspera(x) : x.Caminho; };
        long transporte = Rede(itens), baixado = 0;
        Stopwatch inicio = Stopwatch.StartNew();
        List<List<ItemManifest>> grupos = new List<List<ItemManifest>>();
        // Items with equal hashes share bytes, so each group is fetched once using its first
        // item's Pacote, Deslocamento and Transporte; the others receive copies.
        foreach (var porHash in itens.GroupBy(delegate(ItemManifest x) { return x.Hash; }, StringComparer.OrdinalIgnoreCase))
        {
            List<ItemManifest> grupo = porHash.ToList();
            string origem;
            if (prontoPorHash.TryGetValue(grupo[0].Hash, out origem))
            {
                Espalhar(grupo, origem, alvo, chave);
            }
            else
            {
                grupos.Add(grupo);
            }
        }
        // Ordena por pacote e deslocamento para ler cada pacote em sequencia.
        grupos.Sort(delegate(List<ItemManifest> x, List<ItemManifest> y)
        {
            int c = string.CompareOrdinal(x[0].Pacote, y[0].Pacote);
            return c != 0 ? c : x[0].Deslocamento.CompareTo(y[0].Deslocamento);
        });
        int i = 0, falhas = 0;
        Directory.CreateDirectory(Espera);
        while (i < grupos.Count)
        {
            if (Cancelar)
            {
                throw new OperationCanceledException();
            }

            // Vizinhos no mesmo pacote, com folga de ate 1 MiB, vao no mesmo trecho.
            int fim = i + 1;
            // Example: group A at offset 0 with Transporte 100 and B at 150 leave a gap of 50 and
            // share one range, while C at 2,000,000 starts a new one. Overlapping entries also end
            // the range.
            while (fim < grupos.Count && grupos[fim][0].Pacote == grupos[i][0].Pacote)
            {
                long vaiAcabar = grupos[fim - 1][0].Deslocamento + grupos[fim - 1][0].Transporte, vaiComecar = grupos[fim][0].Deslocamento;
                if (vaiComecar < vaiAcabar || vaiComecar - vaiAcabar > 1024 * 1024)
                {
                    break;
                }

                fim++;
            }

            ItemManifest primeiro = grupos[i][0];
            string objeto = Path.Combine(Espera, primeiro.Hash + ".obj");
            // Only the first group of a range can resume; later groups are opened with
            // FileMode.Create and start from zero.
            long acima = File.Exists(objeto) ? new FileInfo(objeto).Length : 0;
            // A partial file that already has Transporte bytes or more cannot be a valid prefix of
            // this object, so it is discarded and the download starts over.
            if (acima >= primeiro.Transporte)
            {
                // Tamanho errado: arquivo de versao antiga ou cache velho.
                File.Delete(objeto);
                acima = 0;
            }

            if (acima > 0)
            {
                Retomadas++;
                Log("retomando " + primeiro.Caminho + " a partir de " + acima + " bytes");
            }

            ItemManifest ultimo = grupos[fim - 1][0];
            try
            {
                // The range end is inclusive, hence the minus one. The stream starts at the resume
                // point, and gaps between groups are read and thrown away by Pular.
                using (Stream ms = AbrirTrecho(primeiro.Pacote, primeiro.Deslocamento + acima, ultimo.Deslocamento + ultimo.Transporte - 1))
                {
                    long pos = primeiro.Deslocamento + acima;
                    byte[] buf = new byte[64 * 1024];
                    int comeco = i;
                    for (int g = i; g < fim; g++)
                    {
                        ItemManifest it = grupos[g][0];
                        long pulo = g == comeco ? acima : 0;
                        // pos tracks the stream's absolute offset in the package, so the
                        // difference is exactly the gap bytes to skip before this group.
                        Pular(ms, it.Deslocamento + pulo - pos, buf);
                        pos = it.Deslocamento + pulo;
                        string parcial = Path.Combine(Espera, it.Hash + ".obj");
                        using (FileStream saida = new FileStream(parcial, g == comeco ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
                        {
                            long falta = it.Transporte - pulo;
                            long feito = pulo;
                            while (falta > 0)
                            {
                                if (Cancelar)
                                {
                                    throw new OperationCanceledException();
                                }

                                int n = ms.Read(buf, 0, (int)Math.Min(buf.Length, falta));
                                if (n <= 0)
                                {
                                    throw new IOException(L.F("conexão interrompida em {0}", it.Caminho));
                                }

                                saida.Write(buf, 0, n);
                                falta -= n;
                                pos += n;
                                feito += n;
                                // Elapsed time is floored at half a second to avoid huge speeds
                                // right after the start. Remaining time is shown only once the
                                // speed exceeds 1 byte per second, to avoid dividing by a
                                // near-zero speed.
                                double el = Math.Max(0.5, inicio.Elapsed.TotalSeconds);
                                double vel = (baixado + feito) / el;
                                string rest = vel > 1 ? Formata.Tempo((transporte - baixado - feito) / vel) : "";
                                p(L.F(
                                    Web ? (rest.Length > 0 ? "Baixando {0} de {1} • {2}/s • faltam {3}" : "Baixando {0} de {1} • {2}/s")
                                        : (rest.Length > 0 ? "Instalando {0} de {1} • {2}/s • faltam {3}" : "Instalando {0} de {1} • {2}/s"),
                                    g + 1, grupos.Count, Formata.Bytes((long)vel), rest),
                                    baixado + feito, transporte);
                            }
                        }

                        // Desempacotar deletes the partial file whether or not it succeeds, so a
                        // corrupted object restarts from zero next time.
                        string obj = Desempacotar(it, parcial, alvo(it));
                        Anotar(chave(it), obj, it.Hash);
                        prontoPorHash[it.Hash] = obj;
                        baixado += it.Transporte;
                        Espalhar(grupos[g], obj, alvo, chave);
                        // Advancing i after each finished group means a retry restarts at the
                        // first unfinished group; if the range broke partway through one, that
                        // group's partial file is then appended to.
                        i = g + 1;
                        falhas = 0;
                        // The cache is saved whenever the count of finished groups reaches a
                        // multiple of 32, so a crash loses at most that much hashing work.
                        if ((i & 31) == 0)
                        {
                            SalvarCache();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancel must leave the current partial archive in place so the
                // next update asks only for the remaining bytes.
                if (ex is OperationCanceledException || ex is InvalidDataException)
                {
                    SalvarCache();
                    throw;
                }

                // falhas counts consecutive failures and resets after any finished group. The
                // waits are 1, 2, 4, 8 and 8 seconds, and the sixth failure in a row is thrown.
                falhas++;
                if (falhas >= 6)
                {
                    SalvarCache();
                    throw;
                }

                Log("queda no pacote " + grupos[i][0].Pacote + " (tentativa " + falhas + "): " + ex.Message);
                System.Threading.Thread.Sleep(1000 * Math.Min(8, 1 << (falhas - 1)));
            }
        }

        SalvarCache();
    }

    // Copia o arquivo pronto para os demais itens com o mesmo hash.
    private void Espalhar(List<ItemManifest> lista, string origem, Func<ItemManifest, string> alvo, Func<ItemManifest, string> chave)
    {
        foreach (ItemManifest it in lista)
        {
            // The source itself is skipped; paths are compared without regard to case, matching
            // the file system.
            string dst = alvo(it);
            if (!string.Equals(dst, origem, StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                string tmp = dst + ".part";
                Repetir(delegate { File.Copy(origem, tmp, true); });
                // Copies are checked only by length against Tamanho, because the source was
                // already verified by hash.
                if (new FileInfo(tmp).Length != it.Tamanho)
                {
                    throw new IOException(L.F("cópia incompleta: {0}", it.Caminho));
                }

                Trocar(tmp, dst);
                Anotar(chave(it), dst, it.Hash);
            }
        }
    }

    /// <summary>
    /// A stream that ends before n bytes are skipped throws IOException, which Baixar treats as a
    /// retryable failure.
    /// </summary>
    private static void Pular(Stream s, long n, byte[] buf)
    {
        while (n > 0)
        {
            int k = s.Read(buf, 0, (int)Math.Min(buf.Length, n));
            if (k <= 0)
            {
                throw new IOException(L.F("conexão interrompida (faltavam {0} bytes)", n));
            }

            n -= k;
        }
    }

    // Abre o pacote a partir de `ini`: na pasta local por Seek, no site por pedido de faixa.
    private Stream AbrirTrecho(string pacote, long ini, long fim)
    {
        if (!Web)
        {
            FileStream fs = new FileStream(Path.Combine(Origem, pacote), FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
            fs.Seek(ini, SeekOrigin.Begin);
            return fs;
        }

        HttpWebRequest q = (HttpWebRequest)WebRequest.Create(Url(pacote));
        q.Timeout = 15000;
        q.ReadWriteTimeout = 15000;
        q.UserAgent = "JalvaToLauncher/" + Versao.Launcher;
        // Automatic decompression is off, so the bytes read match the package offsets in the
        // manifest exactly.
        q.AutomaticDecompression = DecompressionMethods.None;
        q.AddRange(ini, fim);
        HttpWebResponse r = (HttpWebResponse)q.GetResponse();
        Stream s = r.GetResponseStream();
        // Any status other than 206 means the range was not honoured and the body starts at byte
        // zero, so ini bytes are read and dropped. If that fails, the response is closed before
        // rethrowing, because the caller never receives it.
        if (r.StatusCode != HttpStatusCode.PartialContent)
        {
            // Servidor devolveu o arquivo inteiro: anda ate o ponto pedido.
            try { Pular(s, ini, new byte[64 * 1024]); }
            catch { r.Close(); throw; }
        }

        return s;
    }

    /// <summary>
    /// Inflates the object when Comprimido is positive, optionally undoes the row filter, and
    /// hashes the output through the CryptoStream while writing it to a ".part" file. Only after
    /// the size and hash both match is the file moved over dst.
    /// </summary>
    private string Desempacotar(ItemManifest it, string obj, string dst)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dst));
        string tmp = dst + ".part";
        string sha;
        try
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                using (FileStream entrada = new FileStream(obj, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
                using (Stream fonte = it.Comprimido > 0 ? (Stream)new DeflateStream(entrada, CompressionMode.Decompress) : entrada)
                using (FileStream saida = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
                using (CryptoStream cs = new CryptoStream(saida, sha256, CryptoStreamMode.Write))
                {
                    // Filter 'u' needs the whole file in memory, and the source must yield exactly
                    // Tamanho bytes before the rows can be restored.
                    if (it.Filtro == 'u')
                    {
                        byte[] dados = new byte[it.Tamanho];
                        int n = 0, k;
                        while (n < dados.Length && (k = fonte.Read(dados, n, dados.Length - n)) > 0)
                        {
                            n += k;
                        }

                        if (n != dados.Length)
                        {
                            throw new InvalidDataException(L.F("Arquivo corrompido no download: {0}", it.Caminho));
                        }

                        Desfiltrar(dados);
                        cs.Write(dados, 0, dados.Length);
                    }
                    else
                    {
                        fonte.CopyTo(cs, 1024 * 1024);
                    }
                }

                // The hash is read only after the using block, because disposing the CryptoStream
                // finalizes the hash.
                sha = Hex(sha256.Hash);
            }
        }
        finally
        {
            Repetir(delegate { File.Delete(obj); });
        }

        if (sha != it.Hash || new FileInfo(tmp).Length != it.Tamanho)
        {
            File.Delete(tmp);
            throw new InvalidDataException(L.F("Arquivo corrompido no download: {0}", it.Caminho));
        }

        Trocar(tmp, dst);
        return dst;
    }

    // Desfaz o filtro de linhas: apos o cabecalho e a primeira linha, cada byte
    // soma o byte da linha de cima (bytesPorLinha antes).
    public static void Desfiltrar(byte[] d)
    {
        // Below 22 bytes, the header bytes read next (4, 16, 17 and 20) would be out of range.
        if (d.Length < 22)
        {
            throw new InvalidDataException(L.T("textura curta"));
        }

        int hdr = 22 + d[4];
        // Bytes 16 and 17 form a little-endian 16-bit count, multiplied by byte 20 divided by 8.
        // Example: count 256 and byte 20 equal to 32 give 256 × 4 = 1024 bytes per row. A byte 20
        // below 8 gives zero and is rejected.
        int bpl = (d[16] | (d[17] << 8)) * (d[20] / 8);
        if (bpl <= 0 || hdr > d.Length)
        {
            throw new InvalidDataException(L.T("textura sem cabeçalho"));
        }

        // Only whole rows are restored. With hdr 22, bpl 1024 and 2500 data bytes, remFim is 22 +
        // 2048, and the last 452 bytes stay as they are.
        long remFim = hdr + (long)(d.Length - hdr) / bpl * bpl;
        // The loop must run upward, because each row adds the row above after that row has already
        // been restored; the byte addition wraps modulo 256.
        for (long i = hdr + bpl; i < remFim; i++)
        {
            d[i] = (byte)(d[i] + d[i - bpl]);
        }
    }

    /// <summary>
    /// Clears attributes such as read-only so the delete can succeed. Between the delete and the
    /// move, dst briefly does not exist; both steps are retried through Repetir.
    /// </summary>
    private static void Trocar(string tmp, string dst)
    {
        Repetir(delegate
        {
            if (File.Exists(dst))
            {
                File.SetAttributes(dst, FileAttributes.Normal);
                File.Delete(dst);
            }

            File.Move(tmp, dst);
        });
    }

    // Move os arquivos da parte 'h' da pasta de espera para a pasta do jogo.
    public int EntrarHd(Manifest m)
    {
        if (!cacheLido)
        {
            CarregarCache();
        }

        // The marker is written before any move, so HdProntoParaEntrar stays true if the process
        // stops midway.
        File.WriteAllText(MarcaHdPronto, m.Versao);
        int n = 0;
        foreach (ItemManifest it in m.Itens.Where(delegate(ItemManifest x) { return x.Parte == 'h'; }))
        {
            string src = NaEspera(it);
            if (File.Exists(src))
            {
                string dst = Local(it);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                Trocar(src, dst);
                Anotar(it.Caminho, dst, it.Hash);
                // The staged key is dropped and replaced by the game-path entry, so the next
                // Conferir finds the moved file in the cache.
                cache.Remove(ChaveEspera(it));
                n++;
            }
        }

        SalvarCache();
        // The marker is deleted only if the staging folder was removed first; any failure keeps
        // both, and the error is ignored.
        try
        {
            Directory.Delete(Path.Combine(Espera, "hd"), true);
            File.Delete(MarcaHdPronto);
        }
        catch
        {
        }

        return n;
    }

    public bool HdProntoParaEntrar
    {
        get { return File.Exists(MarcaHdPronto); }
    }

    /// <summary>
    /// Only IOException and UnauthorizedAccessException are retried, which covers files briefly
    /// locked by other processes. There are 39 sleeps in all, about 9.75 seconds at most, and any
    /// other exception passes through at once.
    /// </summary>
    private static void Repetir(Action a)
    {
        // Ate 40 tentativas, com 250 ms entre elas.
        for (int t = 1; ; t++)
        {
            try
            {
                a();
                return;
            }
            catch (IOException)
            {
                if (t >= 40)
                {
                    throw;
                }
            }
            catch (UnauthorizedAccessException)
            {
                if (t >= 40)
                {
                    throw;
                }
            }

            System.Threading.Thread.Sleep(250);
        }
    }
}
