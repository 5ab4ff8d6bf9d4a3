/// <summary>
/// Holds the launcher version and compares dotted versions numerically part by part, so 1.10 is
/// newer than 1.9 and a missing part counts as zero.
/// </summary>
public static class Versao {
    public const string Launcher = "1.3.0";

    // true se a eh mais antiga que b; cada parte compara como inteiro -- 10 > 9
    public static bool Menor(string a, string b) {
        string[] pa = a.Split('.'), pb = b.Split('.');
        for (int i = 0; i < System.Math.Max(pa.Length, pb.Length); i++) {
            int x = i < pa.Length ? System.Int32.Parse(pa[i]) : 0;
            int y = i < pb.Length ? System.Int32.Parse(pb[i]) : 0;
            if (x != y) return x < y;
        }
        return false;
    }
}
