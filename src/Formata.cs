/*
 * Turns byte counts and second counts into short readable strings using binary units and truncated
 * time parts.
 */
using System;

// Tamanhos e tempos legiveis para a barra de progresso
public static class Formata
{
    public static string Bytes(long b)
    {
        // Units step by 1024, so 1048576 bytes gives "1.0 MB"; negative counts fall through to
        // plain bytes.
        return b >= 1024L * 1024 * 1024 ? (b / 1073741824.0).ToString("0.00", L.Cultura) + " GB" :
               b >= 1048576 ? (b / 1048576.0).ToString("0.0", L.Cultura) + " MB" :
               b >= 1024 ? (b / 1024.0).ToString("0", L.Cultura) + " KB" : b + " B";
    }

    public static string Tempo(double s)
    {
        // Below a minute it shows at least "1 s"; 3725 seconds gives "1 h 2 min", dropping the
        // leftover seconds.
        return s < 60 ? L.F("{0} s", Math.Max(1, (int)s)) :
               s < 3600 ? L.F("{0} min {1} s", (int)(s / 60), (int)(s % 60)) : L.F("{0} h {1} min", (int)(s / 3600), (int)((s % 3600) / 60));
    }
}
