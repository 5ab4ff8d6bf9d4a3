/*
 * Exemplo: a parte do launcher que põe o jogo instalado em dia, com as classes do MuTraves_Setup.exe.
 *     mono Atualizar.exe ORIGEM PASTA
 * ORIGEM é uma pasta dados/ publicada ou um endereço http; PASTA é o jogo instalado. Lê o manifest
 * assinado, confere a pasta, baixa o que falta (a parte 'h' pela espera do HD), apaga o que saiu do
 * jogo e mostra algumas configurações do config.ini.
 */
using System;
using System.Collections.Generic;
using System.IO;

static class Atualizar {
    static int Main(string[] args) {
        if (args.Length != 2) { Console.WriteLine("uso: Atualizar.exe ORIGEM PASTA"); return 1; }
        string pasta = Path.GetFullPath(args[1]);
        Atualizador a = new Atualizador(args[0], pasta) { Log = Console.WriteLine };
        try {
            Manifest m = a.BaixarManifest();
            Console.WriteLine("versão " + m.Versao + ": " + m.Itens.Count + " arquivo(s)");
            if (Versao.Menor(Versao.Launcher, m.LauncherMinimo))
                Console.WriteLine("o launcher " + Versao.Launcher + " é mais antigo que o mínimo " + m.LauncherMinimo + ": atualize o launcher");

            long bytes;
            List<ItemManifest> itens = a.Conferir(m, delegate (string texto, long feito, long total) { Console.WriteLine(texto); }, out bytes);
            foreach (ItemManifest it in itens) Console.WriteLine("  falta: " + it.Caminho);
            Console.WriteLine(itens.Count + " arquivo(s) a buscar, " + Formata.Bytes(bytes));

            a.ConferirEspaco(itens, true);
            // a tela do launcher mostra cada passo; aqui, só o último
            a.Baixar(itens, delegate (string texto, long feito, long total) { if (feito == total) Console.WriteLine(texto); }, true);
            Console.WriteLine(a.RemoverObsoletos(m) + " arquivo(s) removido(s)");
            // com o jogo fechado, o que foi para a espera do HD entra agora
            if (a.HdNaEspera) Console.WriteLine(a.EntrarHd(m) + " arquivo(s) da espera do HD no jogo");
        } catch (Exception e) {
            Console.WriteLine(L.Erro(e));
            return 2;
        }

        ConfigJogo.Ini = Path.Combine(pasta, "config.ini");
        int[] janela = ConfigJogo.Resolucao();
        int perfil = ConfigJogo.Perfil;
        Console.WriteLine("janela " + janela[0] + "x" + janela[1] + ", " + ConfigJogo.TELAS[ConfigJogo.Tela]
            + "; perfil " + (perfil == ConfigJogo.PERFIL_EXTRA ? ConfigJogo.PerfilExtraNome : ConfigJogo.PERFIS[perfil])
            + "; serrilhado " + ConfigJogo.SERRILHADO[ConfigJogo.Serrilhado]);
        return 0;
    }
}
