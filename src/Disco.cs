/*
 * Checks disk conditions around installing and updating: free space on the drive holding a folder,
 * whether the folder can really be written, and whether an exception means a full disk. Failures
 * are wrapped in ErroDisco, whose Message joins title and detail with a newline and which L.Erro
 * shows unchanged.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Security;

// Disco/escrita durante a instalação/atualização.
public class ErroDisco : IOException
{
    public readonly string Titulo, Detalhe;
    public ErroDisco(string titulo, string detalhe) : base(titulo + "\n" + detalhe) { Titulo = titulo; Detalhe = detalhe; }
}

public static class Disco
{
    // Prefixo dos arquivos do teste de escrita
    public const string TesteEscrita = ".mt_teste_escrita_";
    // espaço livre NA UNIDADE da pasta; -1 se não der para saber
    public static long Livre(string pasta)
    {
        // Any failure, such as an invalid path, gives -1, which SemEspaco then shows as 0 free.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(pasta))).AvailableFreeSpace; }
        catch { return -1; }
    }
    /// <summary>
    /// "C:\Jogo" gives "C:"; a path that cannot be resolved is returned as given.
    /// </summary>
    public static string Raiz(string pasta) { try { return Path.GetPathRoot(Path.GetFullPath(pasta)).TrimEnd('\\'); } catch { return pasta; } }
    // cria a pasta e testa gravar MESMO quando já existe; apaga testes que ficaram para trás
    public static bool PodeGravar(string pasta)
    {
        string teste = null;
        // Only access and security errors give false; other IO errors, including a full disk,
        // reach the caller.
        try
        {
            Directory.CreateDirectory(pasta);
            // Leftovers are reset to Normal first so read-only ones can be deleted; a file that
            // still cannot be deleted is skipped.
            foreach (var velho in Directory.GetFiles(pasta, TesteEscrita + "*"))
            {
                try { File.SetAttributes(velho, FileAttributes.Normal); File.Delete(velho); }
                catch { }
            }
            // The process id in the name keeps two running copies from sharing one test file.
            teste = Path.Combine(pasta, TesteEscrita + Process.GetCurrentProcess().Id);
            File.WriteAllText(teste, "x");
            return true;
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (SecurityException) { return false; }
        finally
        {
            if (teste != null)
            {
                try { File.Delete(teste); }
                catch { }
            }
        }
    }
    public static ErroDisco SemPermissao(string pasta)
    {
        return new ErroDisco(L.T("Sem permissão para gravar na pasta do jogo"), L.F("Instale o jogo numa pasta sua (a pasta padrão do instalador não precisa de administrador). Pasta bloqueada: {0}", pasta));
    }
    // disco cheio: ERROR_HANDLE_DISK_FULL (39) ou ERROR_DISK_FULL (112)
    public static bool Cheio(Exception e)
    {
        // The low 16 bits of an HRESULT built from a Win32 error hold that error, so 0x80070070
        // gives 112.
        int codigo = e.HResult & 0xFFFF;
        return e is IOException && (codigo == 39 || codigo == 112);
    }
    public static ErroDisco SemEspaco(string pasta, long precisa, long livre)
    {
        string titulo = L.F("Espaço insuficiente no disco {0}", Raiz(pasta));
        // The shortfall shown is at least 1 byte and a negative free value shows as 0; needing 5
        // GB with 2 GB free asks the user to free 3 GB.
        return new ErroDisco(titulo, L.F("Libere {0} e tente de novo (precisa de {1} livres; há {2}).", Formata.Bytes(Math.Max(1L, precisa - livre)), Formata.Bytes(precisa), Formata.Bytes(Math.Max(0L, livre))));
    }
}
