/*
 * Stand-in, fora do Windows, do objeto COM "WScript.Shell" que Instalacao.Atalho cria: só
 * CreateShortcut e o atalho com TargetPath, WorkingDirectory, IconLocation, Description e Save.
 * O "atalho" gravado é um arquivo de texto pequeno com esses campos.
 */
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WScriptShell
{
    public AtalhoShell CreateShortcut(string caminho)
    {
        return new AtalhoShell { Caminho = caminho };
    }
}

public class AtalhoShell
{
    public string Caminho, TargetPath, WorkingDirectory, IconLocation, Description;

    public void Save()
    {
        string pasta = Path.GetDirectoryName(Path.GetFullPath(Caminho));
        Directory.CreateDirectory(pasta);
        File.WriteAllText(Caminho, "[Atalho]\nTargetPath=" + TargetPath + "\nWorkingDirectory=" + WorkingDirectory +
            "\nIconLocation=" + IconLocation + "\nDescription=" + Description + "\n");
    }
}
