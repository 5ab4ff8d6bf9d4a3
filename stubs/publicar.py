#!/usr/bin/env python3
"""Stand-in da ferramenta de publicação do jogo (a da publicadora não está neste repositório).

  publicar.py pacote ORIGEM DESTINO --versao V [--launcher-minimo V] [--remover CAMINHO]...
              [--hd PREFIXO]... [--regra-a CAMINHO]... [--filtro-u .EXT]...
      Transforma a pasta de jogo ORIGEM na pasta dados/ DESTINO que o instalador e o Atualizador
      leem: pacote1.bin, manifest.txt (uma linha por arquivo, separada por tabs:
      hash tamanho regra parte comprimido filtro pacote deslocamento caminho) e manifest.sig
      (PKCS#1 v1.5 com SHA-256, chave de desenvolvimento de chave_privada.txt).
  publicar.py online SETUP URL SAIDA
      Grava em SAIDA uma cópia de SETUP com a URL anexada (URL em UTF-8, o tamanho dela em Int32
      little-endian e "MTURL001"): o setup on-line, que instala daquele endereço.
"""
import argparse, hashlib, os, shutil, struct, sys, zlib

AQUI = os.path.dirname(os.path.abspath(__file__))
# DigestInfo do SHA-256 (PKCS#1 v1.5)
PREFIXO_SHA256 = bytes.fromhex("3031300d060960864801650304020105000420")


def chave():
    k = {}
    with open(os.path.join(AQUI, "chave_privada.txt")) as f:
        for linha in f:
            if "=" in linha and not linha.startswith("#"):
                nome, valor = linha.strip().split("=", 1)
                k[nome] = int(valor, 16)
    return k["n"], k["d"]


def assinar(dados):
    n, d = chave()
    tam = (n.bit_length() + 7) // 8
    t = PREFIXO_SHA256 + hashlib.sha256(dados).digest()
    em = b"\x00\x01" + b"\xff" * (tam - len(t) - 3) + b"\x00" + t
    return pow(int.from_bytes(em, "big"), d, n).to_bytes(tam, "big")


def filtrar(d):
    """O contrário de Atualizador.Desfiltrar: da última linha para a segunda, cada byte SUBTRAI
    o byte da linha anterior."""
    d = bytearray(d)
    if len(d) < 22:
        sys.exit("textura curta demais para o filtro 'u'")
    cabec = 22 + d[4]
    linha = (d[16] | (d[17] << 8)) * (d[20] // 8)
    if linha <= 0 or cabec > len(d):
        sys.exit("textura sem cabeçalho para o filtro 'u'")
    fim = cabec + (len(d) - cabec) // linha * linha
    for p in range(fim - 1, cabec + linha - 1, -1):
        d[p] = (d[p] - d[p - linha]) & 0xFF
    return bytes(d)


def pacote(a):
    os.makedirs(a.destino, exist_ok=True)
    arquivos = []
    for raiz, pastas, nomes in os.walk(a.origem):
        pastas.sort()
        for nome in sorted(nomes):
            arquivos.append(os.path.relpath(os.path.join(raiz, nome), a.origem).replace(os.sep, "/"))

    linhas = ["#versao=" + a.versao]
    if a.launcher_minimo:
        linhas.append("#launcher_minimo=" + a.launcher_minimo)
    linhas += ["#remover=" + r for r in a.remover]
    guardados = {}  # hash -> (comprimido, filtro, deslocamento): conteúdo igual vai uma vez só
    nome_pacote = "pacote1.bin"
    with open(os.path.join(a.destino, nome_pacote), "wb") as bin_:
        for rel in arquivos:
            with open(os.path.join(a.origem, rel), "rb") as f:
                dados = f.read()
            h = hashlib.sha256(dados).hexdigest()
            if h not in guardados:
                filtro = "u" if os.path.splitext(rel)[1].lower() in a.filtro_u else "-"
                corpo = filtrar(dados) if filtro == "u" else dados
                c = zlib.compressobj(9, zlib.DEFLATED, -15)
                cru = c.compress(corpo) + c.flush()
                comprimido = len(cru) if len(cru) < len(corpo) else 0
                guardados[h] = (comprimido, filtro, bin_.tell())
                bin_.write(cru if comprimido else corpo)
            comprimido, filtro, desloc = guardados[h]
            regra = "a" if rel in a.regra_a else "-"
            parte = "h" if any(rel.startswith(p) for p in a.hd) else "-"
            linhas.append("\t".join([h, str(len(dados)), regra, parte, str(comprimido), filtro,
                                     nome_pacote, str(desloc), rel]))
    texto = ("\n".join(linhas) + "\n").encode("utf-8")
    with open(os.path.join(a.destino, "manifest.txt"), "wb") as f:
        f.write(texto)
    with open(os.path.join(a.destino, "manifest.sig"), "wb") as f:
        f.write(assinar(texto))
    print("%d arquivo(s), %d conteúdo(s) em %s" % (len(arquivos), len(guardados), a.destino))


def online(a):
    shutil.copyfile(a.setup, a.saida)
    url = a.url.encode("utf-8")
    with open(a.saida, "ab") as f:
        f.write(url + struct.pack("<i", len(url)) + b"MTURL001")
    print("setup on-line de %s em %s" % (a.url, a.saida))


def main():
    p = argparse.ArgumentParser(description="Stand-in da ferramenta de publicação do MU Traves.")
    sub = p.add_subparsers(dest="comando", required=True)
    c = sub.add_parser("pacote", help="pasta do jogo -> dados/")
    c.add_argument("origem")
    c.add_argument("destino")
    c.add_argument("--versao", required=True)
    c.add_argument("--launcher-minimo")
    c.add_argument("--remover", action="append", default=[], help="linha #remover=")
    c.add_argument("--hd", action="append", default=[], help="prefixo de caminho da parte 'h'")
    c.add_argument("--regra-a", action="append", default=[], help="caminho com a regra 'a'")
    c.add_argument("--filtro-u", action="append", default=[], help="extensão com o filtro 'u'")
    c.set_defaults(fazer=pacote)
    o = sub.add_parser("online", help="setup com a URL embutida")
    o.add_argument("setup")
    o.add_argument("url")
    o.add_argument("saida")
    o.set_defaults(fazer=online)
    a = p.parse_args()
    if a.comando == "pacote":
        a.filtro_u = [e.lower() if e.startswith(".") else "." + e.lower() for e in a.filtro_u]
    a.fazer(a)


if __name__ == "__main__":
    main()
