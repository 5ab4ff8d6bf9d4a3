using System;

public static class Versao
{
    // Versão do launcher
    public const string Launcher = "1.3.0";

    // '1.2.6' < '1.2.10'? Comparado numero a numero (string nao serve)
    public static bool Menor(string a, string b)
    {
        string[] x = a.Split('.'), y = b.Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int p = i < x.Length ? int.Parse(x[i]) : 0, q = i < y.Length ? int.Parse(y[i]) : 0;
            if (p != q)
            {
                return p < q;
            }
        }

        return false;
    }
}

// Tamanhos e tempos legiveis para a barra de progresso
public static class Formata
{
    public static string Bytes(long b)
    {
        return b >= 1024L * 1024 * 1024 ? (b / 1073741824.0).ToString("0.00", L.Cultura) + " GB" :
               b >= 1048576 ? (b / 1048576.0).ToString("0.0", L.Cultura) + " MB" :
               b >= 1024 ? (b / 1024.0).ToString("0", L.Cultura) + " KB" : b + " B";
    }

    public static string Tempo(double s)
    {
        return s < 60 ? L.F("{0} s", Math.Max(1, (int)s)) :
               s < 3600 ? L.F("{0} min {1} s", (int)(s / 60), (int)(s % 60)) : L.F("{0} h {1} min", (int)(s / 3600), (int)((s % 3600) / 60));
    }
}
