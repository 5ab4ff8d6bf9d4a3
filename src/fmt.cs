/*
 * Reads and writes the game's local settings, split between an INI file whose path is held in Ini
 * and a per-user registry key, and turns stored values into the small indices used by option lists
 * such as TELAS, FPS_CHAVE, PERFIS and SERRILHADO. Every INI helper passes Ini, so it has to be
 * set before any of them is called. Display modes from the Win32 display-settings API give the
 * resolution choices and a default window size. The login helpers keep an account name and a
 * DPAPI-protected password in the same INI. L translates Portuguese source strings through an
 * embedded JSON catalog into the language chosen in the registry or by Windows.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// Configurações locais do jogo: config.ini e Registro.
public static class ConfigJogo
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int GetPrivateProfileStringW(string s, string k, string d, System.Text.StringBuilder r, int n, string f);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool WritePrivateProfileStringW(string s, string k, string v, string f);
    /// <summary>
    /// Sequential Unicode mirror of the Win32 DEVMODEW layout, so field order and the two
    /// 32-character strings must not change; Tamanho is the size field the API reads before it
    /// fills the rest.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    struct DEVMODE
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)] public string Nome;
        public short V1, V2, Tamanho, Extra;
        public int Campos, X, Y, Orientacao, Fixo;
        public short Cor, Duplex, YRes, TT, Colate;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)] public string Forma;
        public short Pixels;
        public int Bits, Largura, Altura, Flags, Frequencia;
    }
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool EnumDisplaySettingsW(string d, int modo, ref DEVMODE dm);

    /// <summary>
    /// Width/height rows chosen by the old numeric Resolucao key; index 8 (1920x1080) is the
    /// fallback in Resolucao.
    /// </summary>
    static readonly int[,] LEGADO = { { 640, 480 }, { 800, 600 }, { 1024, 768 }, { 1280, 960 }, { 1360, 768 }, { 1440, 900 }, { 1600, 900 }, { 1680, 1050 }, { 1920, 1080 } };

    /// <summary>
    /// Ordered largest first, so JanelaPadrao takes the first row that fits.
    /// </summary>
    static readonly int[,] Janelas = { { 2560, 1440 }, { 1920, 1080 }, { 1600, 900 }, { 1366, 768 }, { 1280, 720 }, { 1024, 768 } };

    /// <summary>0 janela, 1 sem borda, 2 tela cheia.</summary>
    public static readonly string[] TELAS = { "Janela", "Sem borda", "Tela cheia" };
    /// <summary>
    /// The Fps index is the position of the stored text here, so "144" is index 3.
    /// </summary>
    public static readonly string[] FPS_CHAVE = { "monitor", "60", "120", "144", "240", "0" };
    public static readonly string[] PERFIS = { "Personalizado", "Baixo", "Médio", "Alto", "Ultra" };
    static readonly string[] PRESET = { "Baixo", "Medio", "Alto", "Ultra" };
    static readonly string[] K_NOME = { "Juncoes", "Luzes", "Efeitos", "EfeitosItens", "Particulas", "Borroes", "Equipamentos", "CapaFisica", "CapaVento", "CapaColisao", "Pets", "Chat", "BrilhoItens",
        "EscalaFonte", "EscalaItens", "EfeitosPasse", "ObjetosPesados", "PainelMataMata", "BotaoEspectadorMM", "MarcadorAlvo" };
    /// <summary>
    /// One row per packaged profile Baixo..Ultra (Perfil 1..4) and one column per K_NOME entry in
    /// the same order; -1 means the profile leaves that key alone. The Alto and Ultra rows are
    /// equal, so those two profiles differ only in the Preset name.
    /// </summary>
    static readonly int[,] K_PERFIL = {
        { 1, 0, 1, 0, 1, 0, 0, 2, 0, 0, 1, 0, 2, -1, -1, 1, -1, -1, -1, -1 },
        { 1, 1, 1, 1, 1, 1, 0, 1, 1, 0, 0, 0, 3, -1, -1, 0, -1, -1, -1, -1 },
        { 1, 1, 1, 1, 1, 1, 0, 0, 1, 1, 0, 0, 4, -1, -1, 0, -1, -1, -1, -1 },
        { 1, 1, 1, 1, 1, 1, 0, 0, 1, 1, 0, 0, 4, -1, -1, 0, -1, -1, -1, -1 } };
    public static readonly string[] SERRILHADO = { "Desligado", "FXAA", "MSAA 2x", "MSAA 4x", "MSAA 8x" };
    public const int MAX_CONTA = 10;
    public const int MAX_SENHA = 20;
    public static readonly string[] IDIOMAS = { "Por", "Eng", "Spn", "Vie" };
    public static readonly string[] IDIOMAS_NOME = { "Português (Brasil)", "English", "Español", "Tiếng Việt" };
    public static string Ini;
    /// <summary>
    /// Passed to both Protect and Unprotect; the same bytes are needed to decrypt, so changing them
    /// makes saved passwords unreadable.
    /// </summary>
    static readonly byte[] ENTROPIA = Encoding.ASCII.GetBytes("JalvaTo.login.v1");
    const string CHAVE = @"Software\JalvaTo\Config";

    /// <summary>
    /// A missing key yields padrao; the value is limited to the 4096-character buffer and trimmed.
    /// </summary>
    public static string Texto(string s, string k, string padrao)
    { var b = new System.Text.StringBuilder(4096); GetPrivateProfileStringW(s, k, padrao, b, b.Capacity, Ini); return b.ToString().Trim(); }
    /// <summary>
    /// A missing key reads as empty and fails the parse, as does any non-integer text, so both give
    /// padrao.
    /// </summary>
    public static int Int(string s, string k, int padrao)
    { int v; return int.TryParse(Texto(s, k, ""), out v) ? v : padrao; }
    /// <summary>
    /// A null v removes the key from the section, which SalvarLogin uses to clear entries.
    /// </summary>
    public static void Gravar(string s, string k, string v) { WritePrivateProfileStringW(s, k, v, Ini); }

    public static int RegInt(string nome, int padrao)
    {
        // Only values stored as DWORD count; a missing key, a missing value or a string value
        // gives padrao.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CHAVE))
        { object v = k == null ? null : k.GetValue(nome); return v is int i ? i : padrao; }
    }
    public static string RegTexto(string nome, string padrao)
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CHAVE))
        { string v = k == null ? null : k.GetValue(nome) as string; return string.IsNullOrEmpty(v) ? padrao : v; }
    }
    public static void RegGravar(string nome, object v)
    {
        // Creates the key on first write; ints are stored as DWORD so RegInt can read them back,
        // everything else as a string.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CHAVE))
        { k.SetValue(nome, v, v is int ? RegistryValueKind.DWord : RegistryValueKind.String); }
    }
    public static List<int[]> Resolucoes()
    {
        List<int[]> lista = new List<int[]>();
        DEVMODE dm = new DEVMODE();
        dm.Tamanho = (short)System.Runtime.InteropServices.Marshal.SizeOf(typeof(DEVMODE));
        // Mode indices are walked from 0 until the API returns false; only 32-bit modes of at
        // least 1024x720 are kept, and refresh-rate variants of one size collapse into a single
        // entry.
        for (int i = 0; EnumDisplaySettingsW(null, i, ref dm); i++)
            if (dm.Bits >= 32 && dm.Largura >= 1024 && dm.Altura >= 720
                && !lista.Exists(r => r[0] == dm.Largura && r[1] == dm.Altura))
                lista.Add(new int[] { dm.Largura, dm.Altura });
        // Menores primeiro e, na mesma área, a mais estreita antes.
        lista.Sort((a, b) => a[0] * a[1] == b[0] * b[1] ? a[0].CompareTo(b[0]) : (a[0] * a[1]).CompareTo(b[0] * b[1]));
        // Ensures the result is never empty.
        if (lista.Count == 0) lista.Add(new int[] { 1920, 1080 });
        return lista;
    }
    public static int[] Monitor()
    {
        DEVMODE dm = new DEVMODE();
        dm.Tamanho = (short)System.Runtime.InteropServices.Marshal.SizeOf(typeof(DEVMODE));
        // Mode -1 asks for the current settings; a failed call or a mode below 800x600 falls back
        // to 1920x1080 at 144 Hz. The result holds width, height and refresh rate.
        return EnumDisplaySettingsW(null, -1, ref dm) && dm.Largura >= 800 && dm.Altura >= 600
            ? new int[] { dm.Largura, dm.Altura, dm.Frequencia } : new int[] { 1920, 1080, 144 };
    }

    public static int[] Resolucao()
    {
        // Explicit Largura/Altura win when both reach 800x600; otherwise the legacy index picks a
        // LEGADO row, and a missing or out-of-range index (0..8 allowed) becomes 8.
        int w = Int("MuGrafico", "Largura", 0), h = Int("MuGrafico", "Altura", 0);
        if (w >= 800 && h >= 600) return new int[] { w, h };
        int i = Int("MuGrafico", "Resolucao", -1);
        if (i < 0 || i > (LEGADO.Length / 2 - 1)) i = 8;
        return new int[] { LEGADO[i, 0], LEGADO[i, 1] };
    }
    static bool Cabe(int pct, int w, int h)
    {
        // The base factor 1.6 grows with height above 1080 and, scaled by pct, must not exceed the
        // smaller of h/480 and w/640. At 1920x1080 and 120%, 1.92 ≤ 2.25 fits; at 1024x768, 1.92 >
        // 1.6 does not.
        float escala = 1.6f * (h > 1080 ? h / 1080f : 1f);
        return escala * pct / 100f <= Math.Min(h / 480f, w / 640f) + 0.001f;
    }
    public static void GravarResolucao(int w, int h)
    {
        Gravar("MuGrafico", "Largura", w.ToString());
        Gravar("MuGrafico", "Altura", h.ToString());
        // After a resolution change, a UI scale of 120 or more that no longer fits at 120% is
        // reset to 100.
        if (Int("MuGrafico", "EscalaUI", 100) >= 120 && !Cabe(120, w, h))
            Gravar("MuGrafico", "EscalaUI", "100");
    }

    public static int[] JanelaPadrao()
    {
        int[] m = Monitor();
        for (int i = 0; i < Janelas.GetLength(0); i++)
            if (Janelas[i, 0] < m[0] && Janelas[i, 1] <= m[1] - 120) return new int[] { Janelas[i, 0], Janelas[i, 1] };
        return new int[] { 1024, 768 };
    }

    public static int Tela
    {
        // A missing key is 0, 2 stays 2, and any other number counts as borderless (1).
        get { int v = Int("MuGrafico", "TelaCheia", 0); return v == 2 ? 2 : v == 0 ? 0 : 1; }
        set { Gravar("MuGrafico", "TelaCheia", value.ToString()); }
    }
    public static int Fps
    {
        // Missing, empty or "monitor…" text is index 0; a number maps to its position in
        // FPS_CHAVE, so "240" gives 4 and "0" gives 5, while unlisted or negative values such as
        // 75 fall back to 0.
        get { string v = Texto("JalvaTo", "MaxFPS", "monitor"); int n; return v.Length == 0 || v.StartsWith("monitor", StringComparison.OrdinalIgnoreCase) ? 0 : int.TryParse(v, out n) && n >= 0 ? Math.Max(0, Array.IndexOf(FPS_CHAVE, n.ToString())) : 0; }
        set { Gravar("JalvaTo", "MaxFPS", FPS_CHAVE[value]); }
    }
    /// <summary>O perfil persistido: 0 personalizado, 1..4 o pacote.</summary>
    public static int Perfil
    {
        // The stored Perfil is a PRESET index 0..3, shown as 1..4; -1 or any other out-of-range
        // value means custom (0). When the key is absent (default -2), the Preset name decides,
        // and an unknown or missing name counts as Ultra (4).
        get { int v = Int("MuOpcoes", "Perfil", -2); if (v == -2) { int p = Array.FindIndex(PRESET, n => n.Equals(Texto("MuGrafico", "Preset", "Ultra"), StringComparison.OrdinalIgnoreCase)); return (p < 0 ? 3 : p) + 1; } return v < 0 || v > 3 ? 0 : v + 1; }
        set
        {
            // Custom only records the choice and leaves every individual option as it was.
            if (value == 0) { Gravar("MuOpcoes", "Perfil", "-1"); return; }
            int i = value - 1;
            Gravar("MuGrafico", "Preset", PRESET[i]);
            Gravar("MuGrafico", "Mato", i >= 2 ? "1" : "0");
            Gravar("MuGrafico", "ArvoresNovas", i >= 1 ? "1" : "0");
            Gravar("MuGrafico", "TerrenoPBR", i >= 1 ? "1" : "0");
            // Entries of -1 in the profile row are skipped, so those options keep their current
            // values.
            for (int k = 0; k < K_NOME.Length; k++) if (K_PERFIL[i, k] >= 0) Gravar("MuOpcoes", K_NOME[k], K_PERFIL[i, k].ToString());
            Gravar("MuOpcoes", "Perfil", i.ToString());
        }
    }
    /// <summary>A predefinição de um perfil, sem gravar.</summary>
    public static int ValorDoPerfil(int perfil, string chave)
    {
        // Follows the setter's rules without writing; -1 means there is no preset value: a custom
        // or invalid profile, an unknown key, or a key the profile leaves untouched.
        int i = perfil - 1;
        if (i < 0 || i > 3) return -1;
        if (chave == "Mato") return i >= 2 ? 1 : 0;
        if (chave == "ArvoresNovas" || chave == "TerrenoPBR") return i >= 1 ? 1 : 0;
        int k = Array.IndexOf(K_NOME, chave);
        return k < 0 ? -1 : K_PERFIL[i, k];
    }
    public static int Serrilhado
    {
        // FXAA on wins as index 1. Otherwise the MSAA sample count is read, falling back to a
        // second MSAA key and then to 4, and rounded down to 8, 4 or 2 samples (indices 4, 3, 2);
        // anything lower is off (0).
        get { if (Int("MuGrafico", "FXAA", 0) != 0) return 1; int a = Int("MuGrafico", "MSAA", -1); if (a < 0) a = Int("JalvaTo", "MSAA", 4); return a >= 8 ? 4 : a >= 4 ? 3 : a >= 2 ? 2 : 0; }
        // Both keys are always written, so choosing MSAA turns FXAA off and choosing FXAA or off
        // stores 0 samples.
        set { Gravar("MuGrafico", "FXAA", value == 1 ? "1" : "0"); Gravar("MuGrafico", "MSAA", value == 4 ? "8" : value == 3 ? "4" : value == 2 ? "2" : "0"); }
    }
    public static KeyValuePair<string, int> ServidorDoJogo(string pasta)
    {
        // The host is ASCII text at offset 32 that ends at the first zero byte within 32 bytes, or
        // takes all 32 if there is none; the port is a little-endian 16-bit value at offsets 64
        // and 65. A missing or too-short file throws.
        byte[] b = File.ReadAllBytes(Path.Combine(pasta, @"Data\Configs\Configs.xtm"));
        byte[] c = { 0x00, 0x00, 0x00 };
        for (int i = 0; i < b.Length; i++) b[i] ^= c[i % 3];
        int fim = Array.IndexOf(b, (byte)0, 32, 32) - 32;
        return new KeyValuePair<string, int>(Encoding.ASCII.GetString(b, 32, fim < 0 ? 32 : fim), b[64] | (b[65] << 8));
    }

    public static bool Liga(string s, string k, bool padrao) { return Int(s, k, padrao ? 1 : 0) != 0; }
    public static void Ligar(string s, string k, bool v) { Gravar(s, k, v ? "1" : "0"); }

    public static bool Musica { get { return RegInt("MusicOnOff", 1) != 0; } set { RegGravar("MusicOnOff", value ? 1 : 0); } }
    public static bool Sons { get { return RegInt("SoundOnOff", 1) != 0; } set { RegGravar("SoundOnOff", value ? 1 : 0); } }
    /// <summary>
    /// Levels outside 0..MAX_CONTA (10) read as 5.
    /// </summary>
    public static int Volume { get { int v = RegInt("VolumeLevel", 5); return v < 0 || v > MAX_CONTA ? 5 : v; } set { RegGravar("VolumeLevel", value); } }
    /// <summary>
    /// Clamped to 0..100 on read; the setter stores the value as given.
    /// </summary>
    public static int VolumeMusica { get { return Math.Max(0, Math.Min(100, Int("JalvaTo", "VolumeMusica", 100))); } set { Gravar("JalvaTo", "VolumeMusica", value.ToString()); } }

    public static List<int> IdiomasInstalados(string pasta)
    {
        List<int> r = new List<int>();
        // Index 0 (Por) is always listed; other languages only when their Data\Local folder
        // exists.
        for (int i = 0; i < IDIOMAS.Length; i++)
            if (i == 0 || Directory.Exists(Path.Combine(pasta, @"Data\Local\" + IDIOMAS[i]))) r.Add(i);
        return r;
    }
    public static int Idioma
    {
        // An unknown or missing LangSelection reads as index 0.
        get { int i = Array.FindIndex(IDIOMAS, n => n.Equals(RegTexto("LangSelection", "Por"), StringComparison.OrdinalIgnoreCase)); return i < 0 ? 0 : i; }
        set { RegGravar("LangSelection", IDIOMAS[value]); }
    }

    public static string Conta { get { return Texto("AutoLogin", "User", ""); } }

    public static bool TemSenha { get { return Texto("AutoLogin", "SenhaCifrada", "").Length > 0; } }
    public static void SalvarLogin(string conta, string senhaNova, bool lembrarSenha)
    {
        // The plain Password key is removed on every save. An empty account clears both the user
        // and the cipher, unchecking remember clears only the cipher, and an empty new password
        // leaves any existing cipher in place.
        Gravar("AutoLogin", "Password", null);
        if (string.IsNullOrEmpty(conta))
        { Gravar("AutoLogin", "User", null); Gravar("AutoLogin", "SenhaCifrada", null); return; }
        Gravar("AutoLogin", "User", conta);
        if (!lembrarSenha) { Gravar("AutoLogin", "SenhaCifrada", null); return; }
        if (string.IsNullOrEmpty(senhaNova)) return;
        // Encoding.Default has to match LerSenha, which decodes with the same encoding.
        byte[] s = Encoding.Default.GetBytes(senhaNova);
        try
        {
            // DPAPI ties the cipher to the current Windows user, and it is stored as lowercase
            // hex; the plaintext bytes are zeroed in finally even if Protect throws.
            byte[] cifra = ProtectedData.Protect(s, ENTROPIA, DataProtectionScope.CurrentUser);
            StringBuilder hex = new StringBuilder(cifra.Length * 2);
            foreach (byte b in cifra) hex.Append(b.ToString("x2"));
            Gravar("AutoLogin", "SenhaCifrada", hex.ToString());
        }
        finally { Array.Clear(s, 0, s.Length); }
    }

    /// <summary>Recupera a senha salva em SenhaCifrada (DPAPI do CurrentUser), ou null se não há nenhuma.</summary>
    public static string LerSenha()
    {
        string hex = Texto("AutoLogin", "SenhaCifrada", "");
        if (hex.Length == 0) return null;
        // Each pair of hex digits is one byte; an odd trailing digit is ignored and non-hex text
        // throws. Unprotect throws for data protected by another user or with other entropy.
        byte[] cifra = new byte[hex.Length / 2];
        for (int i = 0; i < cifra.Length; i++) cifra[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return Encoding.Default.GetString(ProtectedData.Unprotect(cifra, ENTROPIA, DataProtectionScope.CurrentUser));
    }

    public static void Padrao()
    {
        // The UI-scale check in GravarResolucao runs against the default window size; Perfil 4
        // then applies the full Ultra preset.
        int[] r = JanelaPadrao(); GravarResolucao(r[0], r[1]);
        Tela = 0; Perfil = 4; Fps = 0;
        Ligar("MuGrafico", "CameraNova", true); Ligar("MuDesempenho", "ProtecaoFPS", true);
        Musica = true; Sons = true; Volume = 5; VolumeMusica = 100;
        Idioma = 0;
    }
}

/// <summary>
/// Translates Portuguese source strings into the current language; T returns its argument whenever
/// no translation exists.
/// </summary>
public static class L
{
    /// <summary>
    /// Null until the first T call; if textos.json is missing or unreadable it stays empty, and
    /// every lookup then returns the source text.
    /// </summary>
    static System.Collections.Generic.Dictionary<string, object> catalogo;

    static string Inicial()
    {
        // A stored LangSelection counts only when it names one of IDIOMAS; registry errors are
        // swallowed and the Windows UI language decides.
        try { string r = ConfigJogo.RegTexto("LangSelection", null); if (r != null && Array.Exists(ConfigJogo.IDIOMAS, i => i.Equals(r, StringComparison.OrdinalIgnoreCase))) return r; }
        catch { }
        return DoWindows();
    }
    public static string DoWindows()
    {
        // Any UI language other than Portuguese, Spanish or Vietnamese becomes English.
        switch (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
        {
            case "pt": return "Por";
            case "es": return "Spn";
            case "vi": return "Vie";
            default: return "Eng";
        }
    }
    public static System.Globalization.CultureInfo Cultura
    {
        // Any code not matched here, Por included, formats as pt-BR.
        get { return new System.Globalization.CultureInfo(Idioma == "Eng" ? "en-US" : Idioma == "Spn" ? "es-ES" : Idioma == "Vie" ? "vi-VN" : "pt-BR"); }
    }
    public static string T(string pt)
    {
        if (catalogo == null)
        {
            catalogo = new System.Collections.Generic.Dictionary<string, object>();
            try
            {
                using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("textos.json"))
                using (System.IO.StreamReader leia = new System.IO.StreamReader(s, System.Text.Encoding.UTF8))
                    catalogo = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Deserialize<System.Collections.Generic.Dictionary<string, object>>(leia.ReadToEnd());
            }
            catch { }
        }
        object por;
        if (catalogo.TryGetValue(pt, out por))
        {
            System.Collections.Generic.Dictionary<string, object> linhas = por as System.Collections.Generic.Dictionary<string, object>;
            object t;
            // Catalog entries map lowercase language codes such as "eng" to text; a missing,
            // non-string or empty entry keeps the Portuguese source.
            if (linhas != null && linhas.TryGetValue(Idioma.ToLowerInvariant(), out t) && t is string && ((string)t).Length > 0) return (string)t;
        }
        return pt;
    }
    /// <summary>
    /// The translated text is the format string, so its placeholders must match a; numbers and
    /// dates follow Cultura.
    /// </summary>
    public static string F(string pt, params object[] a) { return string.Format(Cultura, T(pt), a); }

    /// <summary>
    /// Set once by the static initializer; later assignments change T and Cultura but not the
    /// registry.
    /// </summary>
    public static string Idioma = Inicial();
}
