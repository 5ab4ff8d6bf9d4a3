/*
 * Verifies and parses a signed list of files. Ler checks an RSA SHA-256 PKCS#1 signature over the
 * raw bytes against the embedded public key before reading anything, then builds a Manifest from #
 * header lines and tab-separated item lines. Each item gives a final file path, its hash and real
 * size, and where its bytes sit inside a package .bin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

/// <summary>Um item do manifest: o arquivo final, seu hash, tamanho real e como é transportado.</summary>
public sealed class ItemManifest
{
    public string Hash, Pacote, Caminho;
    public long Tamanho, Comprimido, Deslocamento;
    public char Regra, Parte, Filtro;
    /// <summary>
    /// Bytes to transfer: the compressed size when positive, otherwise the real size.
    /// </summary>
    public long Transporte { get { return Comprimido > 0 ? Comprimido : Tamanho; } }
}

public sealed class Manifest
{
    public string Versao = "", LauncherMinimo = "0";
    public List<ItemManifest> Itens = new List<ItemManifest>();
    /// <summary>
    /// Sum of the real, uncompressed sizes of all items.
    /// </summary>
    public long Total;

    public static Manifest Ler(byte[] dados, byte[] assinatura)
    {
        using (RSACng rsa = new RSACng())
        {
            rsa.ImportParameters(new RSAParameters { Modulus = ChavePublica.Modulo, Exponent = ChavePublica.Expoente });
            // A null or mismatched signature rejects the whole manifest before any parsing.
            if (assinatura == null || !rsa.VerifyData(dados, assinatura, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidDataException(L.T("A lista de arquivos do servidor não tem assinatura válida."));
        }
        Manifest m = new Manifest();
        string texto = Encoding.UTF8.GetString(dados);
        foreach (string linhaBruta in texto.Split('\n'))
        {
            string linha = linhaBruta.TrimEnd('\r');
            if (linha.Length == 0) continue;
            if (linha[0] == '#')
            {
                // The Substring offsets equal the prefix lengths (8 and 17); other # lines are
                // ignored.
                if (linha.StartsWith("#versao=")) m.Versao = linha.Substring(8);
                else if (linha.StartsWith("#launcher_minimo=")) m.LauncherMinimo = linha.Substring(17);
                continue;
            }
            string[] c = linha.Split('\t');
            // Any malformed line aborts the whole parse: it needs nine fields, a 64-character
            // hash, a plain package name ending in .bin, and a path with no empty, "." or ".."
            // segment and no colon.
            if (c.Length != 9 || c[0].Length != 64 || !Regex.IsMatch(c[6], @"^[A-Za-z0-9_.\-]+\.bin$") ||
                c[8].Split(new[] { '/', '\\' }).Any(s => s == ".." || s == "." || s.Length == 0) || c[8].Contains(":"))
                throw new InvalidDataException(L.T("Linha inválida no manifest."));
            ItemManifest it = new ItemManifest
            {
                Hash = c[0], Tamanho = long.Parse(c[1], System.Globalization.CultureInfo.InvariantCulture),
                Regra = c[2][0], Parte = c[3][0], Comprimido = long.Parse(c[4], System.Globalization.CultureInfo.InvariantCulture),
                Filtro = c[5][0], Pacote = c[6], Deslocamento = long.Parse(c[7], System.Globalization.CultureInfo.InvariantCulture), Caminho = c[8]
            };
            m.Itens.Add(it);
            m.Total += it.Tamanho;
        }
        return m;
    }
}
