using System;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>Pastas temporárias, a ferramenta de publicação (stubs/publicar.py) e o setup rodando como processo.</summary>
static class Pacote
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    public static string Raiz
    {
        get
        {
            string d = Bin;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/', '\\'));
            return d;
        }
    }

    public static string Stubs { get { return Path.Combine(Raiz, "stubs"); } }

    public static string Temp()
    {
        string d = Path.Combine(Path.GetTempPath(), "mt_teste_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Python(string args, byte[] entrada = null)
    {
        var psi = new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
        using (var p = Process.Start(psi))
        {
            if (entrada != null) p.StandardInput.BaseStream.Write(entrada, 0, entrada.Length);
            p.StandardInput.Close();
            var saida = new MemoryStream();
            p.StandardOutput.BaseStream.CopyTo(saida);
            string erro = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception("python3 " + args + ": " + erro);
            return Convert.ToBase64String(saida.ToArray());
        }
    }

    /// <summary>Publica a pasta de jogo em dados/ com a ferramenta de publicação.</summary>
    public static void Publicar(string jogo, string dados, string extra = "")
    {
        Python("\"" + Path.Combine(Stubs, "publicar.py") + "\" pacote \"" + jogo + "\" \"" + dados + "\" --versao 1.0.0 " + extra);
    }

    /// <summary>Assina bytes quaisquer com a chave de desenvolvimento, como a ferramenta de publicação.</summary>
    public static byte[] Assinar(byte[] dados)
    {
        return Convert.FromBase64String(Python("-c \"import sys; sys.path.insert(0, '" + Stubs + "'); import publicar; sys.stdout.buffer.write(publicar.assinar(sys.stdin.buffer.read()))\"", dados));
    }

    /// <summary>Uma pasta de jogo pequena: o launcher, dois arquivos iguais, um da parte 'h' e uma textura.</summary>
    public static string Jogo()
    {
        string j = Temp();
        Escrever(j, "MuTravesLauncher.exe", "launcher");
        Escrever(j, "Data/Mapas/a.att", "mapa a " + new string('x', 3000));
        Escrever(j, "Data/Mapas/b.att", "mapa a " + new string('x', 3000));
        Escrever(j, "Data/opcoes.txt", "opcoes");
        Escrever(j, "Data/HD/grande.bmd", "modelo em alta " + new string('y', 5000));
        return j;
    }

    public static void Escrever(string pasta, string rel, string texto)
    {
        string a = Path.Combine(pasta, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(a));
        File.WriteAllText(a, texto);
    }

    /// <summary>Cópia do setup construído, com o config e a biblioteca dos stand-ins, numa pasta nova.</summary>
    public static string Setup(string pasta)
    {
        foreach (string n in new[] { "MuTraves_Setup.exe", "MuTraves_Setup.exe.config", "libapiwin.so" })
            File.Copy(Path.Combine(Bin, n), Path.Combine(pasta, n));
        return Path.Combine(pasta, "MuTraves_Setup.exe");
    }

    /// <summary>Roda o exe com mono como um usuário (HOME próprio, stubs/ no PATH); devolve o código de saída.</summary>
    public static int Rodar(string exe, string args, string home, int segundos = 120)
    {
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = home };
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["TMPDIR"] = Path.Combine(home, "tmp");
        psi.EnvironmentVariables["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        Directory.CreateDirectory(Path.Combine(home, "tmp"));
        using (var p = Process.Start(psi))
        {
            if (!p.WaitForExit(segundos * 1000)) { p.Kill(); throw new TimeoutException(exe + " " + args); }
            return p.ExitCode;
        }
    }

    public static string Log(string home)
    {
        string l = Path.Combine(home, "tmp", "MuTraves_Instalador.log");
        return File.Exists(l) ? File.ReadAllText(l, Encoding.UTF8) : "";
    }
}
