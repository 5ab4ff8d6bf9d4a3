/*
 * Checks and parses the signed list of update files. The raw bytes must carry a valid RSA SHA-256
 * signature under ChavePublica's key before any line is read. Each data line becomes an
 * ItemManifest, while '#' lines set the version, the minimum launcher and the paths to delete.
 * Total sums the uncompressed sizes, and any bad line rejects the whole list with a message marked
 * for L.Erro.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public sealed class ItemManifest
{
    public string Hash, Pacote, Caminho;
    public long Tamanho, Comprimido, Deslocamento;
    public char Regra, Parte, Filtro;
    public long Transporte { get { return Comprimido > 0 ? Comprimido : Tamanho; } } // o que trafega: comprimido se houver
}
public sealed class Manifest
{
    public string Versao = "", LauncherMinimo = "0";  // "0" = manifest sem a linha #launcher_minimo=
    public long Total;
    public List<ItemManifest> Itens = new List<ItemManifest>();
    public List<string> Remover = new List<string>();
    // caminho que veio da REDE vai para Path.Combine: rejeita absoluto/UNC/".."/drive
    static bool CaminhoOk(string rel)
    {
        // "Data/x.bmd" passes; "C:\x" fails on the colon, "/x" and "\\srv\x" on an empty segment,
        // and "Data/../x" on the ".." segment.
        if (rel.Length == 0 || rel.Contains(":")) return false;
        var partes = rel.Split('/', '\\');
        return !partes.Any(s => s == ".." || s == "." || s.Length == 0);
    }
    public static Manifest Ler(byte[] dados, byte[] assinatura)
    {
        using (var r = RSA.Create())
        {
            r.ImportParameters(new RSAParameters { Modulus = ChavePublica.Modulo, Exponent = ChavePublica.Expoente });
            // The signature is verified on the raw bytes before decoding, so nothing from an
            // unsigned or altered list is parsed.
            if (assinatura == null || !r.VerifyData(dados, assinatura, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw L.Nosso(new InvalidDataException(L.T("A lista de arquivos do servidor não tem assinatura válida.")));
        }
        var m = new Manifest();
        var txt = Encoding.UTF8.GetString(dados);
        foreach (var linha in txt.Split('\n'))
        {
            var l = linha.TrimEnd('\r');
            if (l.Length == 0) continue;
            if (l[0] == '#')
            {
                // Unknown '#' lines are ignored; #remover paths pass the same check as item paths.
                if (l.StartsWith("#versao=")) m.Versao = l.Substring(8);
                else if (l.StartsWith("#launcher_minimo=")) m.LauncherMinimo = l.Substring(17);
                else if (l.StartsWith("#remover="))
                {
                    if (!CaminhoOk(l.Substring(9))) throw L.Nosso(new InvalidDataException(L.T("Linha inválida no manifest.")));
                    m.Remover.Add(l.Substring(9));
                }
                continue;
            }
            var c = l.Split('\t');
            // The columns are hash (64 characters), size, rule, part, compressed size, filter,
            // package name ending in .bin, offset and path. A non-numeric number or an empty
            // one-character column throws an unmarked exception, which L.Erro reports with the
            // generic message.
            if (c.Length != 9 || c[0].Length != 64 || !Regex.IsMatch(c[6], @"^[A-Za-z0-9_.\-]+\.bin$") || !CaminhoOk(c[8])) throw L.Nosso(new InvalidDataException(L.T("Linha inválida no manifest.")));
            var i = new ItemManifest { Hash = c[0], Tamanho = long.Parse(c[1], CultureInfo.InvariantCulture), Regra = c[2][0], Parte = c[3][0], Comprimido = long.Parse(c[4], CultureInfo.InvariantCulture), Filtro = c[5][0], Pacote = c[6], Deslocamento = long.Parse(c[7], CultureInfo.InvariantCulture), Caminho = c[8] };
            m.Itens.Add(i);
            m.Total += i.Tamanho;
        }
        return m;
    }
}
