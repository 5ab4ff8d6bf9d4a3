/*
 * Reads and writes the game client's settings. Screen mode, window size, frame cap, graphics
 * profile and login go to the INI file named by Ini through the Win32 private-profile calls, while
 * music, sound, volume and language go under CHAVE in HKEY_CURRENT_USER. Screen modes come from
 * EnumDisplaySettingsW and are filtered and sorted into the resolution list. Choosing a resolution
 * may shrink the HUD scale so it still fits. A graphics profile is a row of K_PERFIL written key
 * by key, and Padrao resets everything except the saved account and password.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;

public static class ConfigJogo
{
    public const int PERFIL_EXTRA = 5; // "Mínimo" ou "Automático" (ver PerfilExtraNome)
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int GetPrivateProfileStringW(string s, string k, string d, System.Text.StringBuilder r, int n, string f);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool WritePrivateProfileStringW(string s, string k, string v, string f);
    /// <summary>
    /// Ini is the INI path used by every Texto, Int and Gravar call. Dispositivo is the device name
    /// handed to EnumDisplaySettingsW, where null selects the display the calling thread runs on.
    /// CHAVE is the HKEY_CURRENT_USER subkey for the Reg helpers.
    /// </summary>
    public static string Ini, Dispositivo, CHAVE = @"Software\JalvaTo\Config";
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool EnumDisplaySettingsW(string d, int modo, ref DEVMODE dm);
    /// <summary>
    /// Mirrors the Win32 DEVMODEW layout field by field, so field order and sizes must not change;
    /// Bits, Largura, Altura and Frequencia land on the colour depth, pixel width, pixel height and
    /// refresh rate.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    struct DEVMODE
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)] public string Nome;
        public short V1, V2, Tamanho, Extra;  // tamanho = dmSize (tem que bater com a struct verdadeira)
        public int Campos, X, Y, Orientacao, Fixo;
        public short Cor, Duplex, YRes, TT, Colate;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)] public string Forma;
        public short Pixels;
        public int Bits, Largura, Altura, Flags, Frequencia;
    }
    /// <summary>
    /// Returns distinct width/height pairs of at least 1024x720 at 32 bits or more, so a size
    /// offered at several refresh rates appears once.
    /// </summary>
    public static List<int[]> Resolucoes()
    {
        var lista = new List<int[]>();
        var dm = new DEVMODE { Tamanho = (short)System.Runtime.InteropServices.Marshal.SizeOf(typeof(DEVMODE)) };
        // Mode indices start at 0 and the loop stops at the first index Windows rejects; dm is
        // reused each time, which is why Tamanho is set once before the loop.
        for (int i = 0; EnumDisplaySettingsW(Dispositivo, i, ref dm); i++)
            if (dm.Bits >= 32 && dm.Largura >= 1024 && dm.Altura >= 720 && !lista.Exists(r => r[0] == dm.Largura && r[1] == dm.Altura))
                lista.Add(new[] { dm.Largura, dm.Altura });
        // Orders by pixel count, then by width on a tie, so 1280x1024 (1,310,720 pixels) comes
        // before 1600x900 (1,440,000).
        lista.Sort((a, b) => a[0] * a[1] == b[0] * b[1] ? a[0].CompareTo(b[0]) : (a[0] * a[1]).CompareTo(b[0] * b[1]));
        // A display with no qualifying mode still yields one entry, so callers never get an empty
        // list.
        if (lista.Count == 0) lista.Add(new[] { 1920, 1080 });
        return lista;
    }
    public static int[] Monitor()   // resolução NATIVA (modo atual): é o limite real da janela fora da tela cheia
    {
        var dm = new DEVMODE { Tamanho = (short)System.Runtime.InteropServices.Marshal.SizeOf(typeof(DEVMODE)) };
        // Mode index -1 asks for the current mode; if the named device fails the null device is
        // tried, and a result under 800x600 is replaced by the fixed fallback.
        if ((EnumDisplaySettingsW(Dispositivo, -1, ref dm) || EnumDisplaySettingsW(null, -1, ref dm)) && dm.Largura >= 800 && dm.Altura >= 600)
            return new[] { dm.Largura, dm.Altura, dm.Frequencia };
        return new[] { 1920, 1080, 144 };
    }
    /// <summary>
    /// Old installs stored a Resolucao index into this table instead of Largura/Altura; index 8 is
    /// the last row.
    /// </summary>
    static readonly int[,] LEGADO = { { 640, 480 }, { 800, 600 }, { 1024, 768 }, { 1280, 960 }, { 1360, 768 }, { 1440, 900 }, { 1600, 900 }, { 1680, 1050 }, { 1920, 1080 } };
    public static int[] Resolucao()
    {
        // An explicit Largura/Altura pair wins when it reaches 800x600; a missing or smaller pair
        // falls through to the legacy index.
        int w = Int("MuGrafico", "Largura", 0), h = Int("MuGrafico", "Altura", 0);
        if (w >= 800 && h >= 600) return new[] { w, h };
        int r = Int("MuGrafico", "Resolucao", -1);                  // instalação antiga: índice na tabela fixa
        // A missing or out-of-range index becomes 8, so -1 or 12 gives 1920x1080, while 2 gives
        // 1024x768.
        if (r < 0 || r > 8) r = 8;
        return new[] { LEGADO[r, 0], LEGADO[r, 1] };
    }
    // A escala da HUD (pct) cabe se 1.6 x fator de câmera (h/1080 acima de 1080) x pct não passa do mínimo entre h/480 e w/640
    static bool Cabe(int pct, int w, int h)
    {
        // At 1280x720 with pct 120, 1.6 x 1.2 = 1.92 exceeds min(1.5, 2.0), so it does not fit. At
        // 1920x1080 the limit is 2.25 and it fits. At 2560x1440 the camera factor gives 2.56
        // against a limit of 3.0.
        float esc720 = 1.6f * (h > 1080 ? h / 1080f : 1f);
        float minimo = Math.Min(h / 480f, w / 640f);          // o mais apertado entre altura e largura
        return esc720 * pct / 100f <= minimo + 0.001f;        // folga para arredondamento de float
    }
    /// <summary>
    /// Switching to 1280x720 with EscalaUI 125 rewrites it to 100, since 120 does not fit there; at
    /// 1920x1080 it stays.
    /// </summary>
    public static void GravarResolucao(int w, int h)
    {
        Gravar("MuGrafico", "Largura", w.ToString());
        Gravar("MuGrafico", "Altura", h.ToString());
        // ajuste automático de ZOOM: se a resolução nova apertou e a HUD está grande, volta a 100.
        if (Int("MuGrafico", "EscalaUI", 100) >= 120 && !Cabe(120, w, h)) Gravar("MuGrafico", "EscalaUI", "100");
    }
    /// <summary>
    /// Ordered largest first, so the first size that fits is the biggest.
    /// </summary>
    static readonly int[,] Janelas = { { 2560, 1440 }, { 1920, 1080 }, { 1600, 900 }, { 1366, 768 }, { 1280, 720 }, { 1024, 768 } };
    public static int[] JanelaPadrao()    // fora da tela cheia: maior janela "menor que a tela"
    {
        var m = Monitor();
        for (int i = 0; i < Janelas.GetLength(0); i++)   // 1ª = MAIOR
            if (Janelas[i, 0] < m[0] && Janelas[i, 1] <= m[1] - 120) return new[] { Janelas[i, 0], Janelas[i, 1] };
        return new[] { 1024, 768 };
    }
    // Tela: 0 janela, 1 sem borda, 2 tela cheia
    public static readonly string[] TELAS = { "Janela", "Sem borda", "Tela cheia" };
    /// <summary>
    /// A missing key reads as 0, and any stored value other than 0 or 2 reads back as 1.
    /// </summary>
    public static int Tela { get { int t = Int("MuGrafico", "TelaCheia", 0); return t == 2 ? 2 : (t == 0 ? 0 : 1); } set { Gravar("MuGrafico", "TelaCheia", value.ToString()); } }
    // FPS: chave MaxFPS. 0=monitor, 1..4 = 60/120/144/240, 5 = ilimitado
    public static readonly string[] FPS_CHAVE = { "monitor", "60", "120", "144", "240", "0" };
    public static int Fps
    {
        // Empty or "monitor" gives 0. A number is looked up by its text in FPS_CHAVE, so "144"
        // gives 3 and "0" gives 5. Text that fails to parse, is negative or isn't in
        // the table gives 0.
        get { var t = Texto("JalvaTo", "MaxFPS", "monitor"); if (t.Length == 0 || t.StartsWith("monitor", StringComparison.OrdinalIgnoreCase)) return 0; int v; return int.TryParse(t, out v) && v >= 0 ? Math.Max(0, Array.IndexOf(FPS_CHAVE, v.ToString())) : 0; }
        // The value indexes FPS_CHAVE directly and must lie in 0..5.
        set { Gravar("JalvaTo", "MaxFPS", FPS_CHAVE[value]); }
    }
    public static readonly string[] PERFIS = { "Personalizado", "Baixo", "Médio", "Alto", "Ultra" };
    public static string PerfilExtraNome { get { return Int("MuOpcoes", "Perfil", -2) == 4 ? "Mínimo" : "Automático (definido na 1ª abertura)"; } }
    public static int Perfil
    {
        get
        {
            // The INI Perfil is zero-based (-1 custom, 0..3 Baixo to Ultra, 4 minimum), while this
            // property is one-based with 0 for custom; -2 only marks a missing or unparsable key.
            int p = Int("MuOpcoes", "Perfil", -2);
            if (p == 4) return PERFIL_EXTRA;
            if (p == -2)                          // sem perfil gravado: mapeia pelo preset; sem nada => PERFIL_EXTRA
            {
                string a = Texto("MuGrafico", "Preset", "");
                if (a.Length == 0) return PERFIL_EXTRA;
                int q = Array.FindIndex(PRESET, n => n.Equals(a, StringComparison.OrdinalIgnoreCase));
                // A preset name found in PRESET maps to its profile, so "Medio" gives 2; an
                // unknown name gives 4.
                return (q < 0 ? 3 : q) + 1;
            }
            // Stored -1, and any other value outside 0..4, reads as 0; a stored 2 reads as 3.
            return p < 0 || p > 3 ? 0 : p + 1;
        }
        set
        {
            if (value >= PERFIL_EXTRA) return; // "Automático" jamais é escolha do usuário (é o retrato da 1ª abertura)
            // Choosing custom only sets Perfil to -1 and leaves every detail key as it was.
            if (value == 0) { Gravar("MuOpcoes", "Perfil", "-1"); return; }
            int p = value - 1;
            // With value 3, p is 2, so Preset becomes "Alto", Mato and ArvoresNovas are written as
            // 1, and row 2 of K_PERFIL is applied.
            Gravar("MuGrafico", "Preset", PRESET[p]);
            Gravar("MuGrafico", "PresetAuto", null);      // intenção do usuário prevalece sobre o preset automático da 1ª abertura
            Gravar("MuGrafico", "Mato", p >= 2 ? "1" : "0");          // Alto/Ultra
            Gravar("MuGrafico", "ArvoresNovas", p >= 1 ? "1" : "0");   // Médio/Alto/Ultra
            // Columns holding -1 are skipped, leaving the user's own value for that key in place.
            for (int i = 0; i < K_NOME.Length; i++)
                if (K_PERFIL[p, i] >= 0) Gravar("MuOpcoes", K_NOME[i], K_PERFIL[p, i].ToString());
            Gravar("MuOpcoes", "Perfil", p.ToString()); // por último
        }
    }
    /// <summary>
    /// Preset names as stored in the INI; the index is the zero-based profile, one less than the
    /// Perfil property.
    /// </summary>
    static readonly string[] PRESET = { "Baixo", "Medio", "Alto", "Ultra" };
    // Valores por perfil; -1 = "só o preset manda"
    static readonly string[] K_NOME = { "Juncoes", "Luzes", "Efeitos", "EfeitosItens", "Particulas", "Borroes", "Equipamentos", "CapaFisica", "CapaVento", "CapaColisao", "Pets", "Chat", "BrilhoItens", "EscalaFonte", "EscalaItens", "EfeitosPasse", "ObjetosPesados", "PainelMataMata", "BotaoEspectadorMM", "MarcadorAlvo" };
    /// <summary>
    /// Row p holds the values for zero-based profile p, and column i the value for K_NOME[i]; the
    /// Perfil setter and ValorDoPerfil both read it, so rows and names must stay aligned.
    /// </summary>
    static readonly int[,] K_PERFIL = { { 1, 0, 1, 0, 1, 0, 0, 2, 0, 0, 1, 0, 2, -1, -1, 1, -1, -1, -1, -1 }, { 1, 1, 1, 1, 1, 1, 0, 1, 1, 0, 0, 0, 3, -1, -1, 0, -1, -1, -1, -1 }, { 1, 1, 1, 1, 1, 1, 0, 0, 1, 1, 0, 0, 4, -1, -1, 0, -1, -1, -1, -1 }, { 1, 1, 1, 1, 1, 1, 0, 0, 1, 1, 0, 0, 4, -1, -1, 0, -1, -1, -1, -1 } };
    public static readonly string[] SERRILHADO = { "Desligado", "FXAA", "MSAA 2x", "MSAA 4x", "MSAA 8x" };
    public static string Texto(string s, string k, string padrao)
    {
        // Values longer than the buffer come back cut short, the default is returned when the key
        // or section is missing, and surrounding spaces are trimmed.
        var r = new StringBuilder(4096);
        GetPrivateProfileStringW(s, k, padrao, r, r.Capacity, Ini);
        return r.ToString().Trim();
    }
    public static int Int(string s, string k, int padrao)
    {
        int v;
        // A missing key reads as empty text, which fails to parse, so missing and non-numeric
        // values both give padrao.
        return int.TryParse(Texto(s, k, ""), out v) ? v : padrao;
    }
    public static void Gravar(string s, string k, string v)
    {
        // A null v deletes the key, which is how this class removes settings; the success result
        // is ignored.
        WritePrivateProfileStringW(s, k, v, Ini);
    }
    // --- Configurações compartilhadas com o jogo (registro)
    public static int RegInt(string nome, int padrao)
    {
        using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CHAVE))
        {
            var v = k == null ? null : k.GetValue(nome);
            // Only a DWORD value counts; a missing key, a missing value or a value stored as text
            // all give padrao.
            return v is int ? (int)v : padrao;
        }
    }
    public static string RegTexto(string nome, string padrao)
    {
        using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CHAVE))
        {
            var v = k == null ? null : k.GetValue(nome) as string;
            return String.IsNullOrEmpty(v) ? padrao : v;
        }
    }
    public static void RegGravar(string nome, object v)
    {
        // CreateSubKey opens or creates the key, so the first write works on a fresh profile; ints
        // are stored as DWORD, which RegInt requires, and anything else as a string.
        using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CHAVE))
            k.SetValue(nome, v, v is int ? Microsoft.Win32.RegistryValueKind.DWord : Microsoft.Win32.RegistryValueKind.String);
    }
    public static bool Musica { get { return RegInt("MusicOnOff", 1) != 0; } set { RegGravar("MusicOnOff", value ? 1 : 0); } }
    public static bool Sons { get { return RegInt("SoundOnOff", 1) != 0; } set { RegGravar("SoundOnOff", value ? 1 : 0); } }
    /// <summary>
    /// A registry volume outside 0..10, such as 12, reads as 5.
    /// </summary>
    public static int Volume { get { int v = RegInt("VolumeLevel", 5); return v >= 0 && v <= 10 ? v : 5; } set { RegGravar("VolumeLevel", value); } }
    /// <summary>
    /// Kept in the INI rather than the registry and clamped on read, so 150 gives 100 and -3 gives
    /// 0.
    /// </summary>
    public static int VolumeMusica { get { return Math.Max(0, Math.Min(100, Int("JalvaTo", "VolumeMusica", 100))); } set { Gravar("JalvaTo", "VolumeMusica", value.ToString()); } }
    /// <summary>
    /// IDIOMAS and IDIOMAS_NOME are parallel, so the same index gives a code and its display name.
    /// </summary>
    public static readonly string[] IDIOMAS = { "Por", "Eng", "Spn", "Vie" }; // valores da seleção de idioma
    public static readonly string[] IDIOMAS_NOME = { "Português (Brasil)", "English", "Español", "Tiếng Việt" };
    // Idiomas instalados = Data\Local\<cod> (português sempre)
    public static List<int> IdiomasInstalados(string pasta)
    {
        // Returns indices into IDIOMAS. A folder holding only Data\Local\Eng gives {0, 1}.
        var lista = new List<int>();
        for (int i = 0; i < IDIOMAS.Length; i++)
            if (i == 0 || Directory.Exists(Path.Combine(pasta, @"Data\Local\" + IDIOMAS[i]))) lista.Add(i);
        return lista;
    }
    /// <summary>
    /// An unknown or missing LangSelection reads as 0; the setter takes an index into IDIOMAS and
    /// stores that code.
    /// </summary>
    public static int Idioma { get { int i = Array.FindIndex(IDIOMAS, n => n.Equals(RegTexto("LangSelection", "Por"), StringComparison.OrdinalIgnoreCase)); return i < 0 ? 0 : i; } set { RegGravar("LangSelection", IDIOMAS[value]); } }
    public const int MAX_CONTA = 10, MAX_SENHA = 20;
    // --- Login/senha do AutoLogin (senha cifrada com DPAPI por usuário do Windows)
    public static string Conta { get { return Texto("AutoLogin", "User", ""); } }
    public static bool TemSenha { get { return Texto("AutoLogin", "SenhaCifrada", "").Length > 0; } }
    /// <summary>
    /// SalvarLogin and LerSenha must pass the same entropy bytes, or Unprotect fails.
    /// </summary>
    static readonly byte[] ENTROPIA = Encoding.ASCII.GetBytes("JalvaTo.login.v1");
    // conta "" ou lembrar=false => apaga a senha salva
    public static void SalvarLogin(string conta, string senhaNova, bool lembrarSenha)
    {
        // Runs before any branch, so every call removes a plaintext Password key.
        Gravar("AutoLogin", "Password", null);                       // jamais persiste em texto no INI
        if (String.IsNullOrEmpty(conta)) { Gravar("AutoLogin", "User", null); Gravar("AutoLogin", "SenhaCifrada", null); return; }
        Gravar("AutoLogin", "User", conta);
        if (!lembrarSenha) { Gravar("AutoLogin", "SenhaCifrada", null); return; }
        if (String.IsNullOrEmpty(senhaNova)) return;                 // senha inalterada: mantém o cifrado
        // The plaintext bytes are zeroed in the finally block whether or not encryption succeeds.
        var dados = Encoding.Default.GetBytes(senhaNova);
        try
        {
            // CurrentUser scope ties the ciphertext to the Windows account that saved it; it is
            // stored as lowercase hex, two characters per byte.
            var cifra = ProtectedData.Protect(dados, ENTROPIA, DataProtectionScope.CurrentUser);
            var hex = new StringBuilder(cifra.Length * 2);
            foreach (var b in cifra) hex.Append(b.ToString("x2"));
            Gravar("AutoLogin", "SenhaCifrada", hex.ToString());
        }
        finally { Array.Clear(dados, 0, dados.Length); }
    }
    public static string LerSenha()                                  // null => precisa digitar
    {
        var hex = Texto("AutoLogin", "SenhaCifrada", "");
        // Returns null only when nothing is stored; invalid hex or ciphertext saved by another
        // Windows user throws instead.
        if (hex.Length == 0) return null;
        var cifra = new byte[hex.Length / 2];
        // Two hex characters per byte; an odd trailing character is dropped by the integer
        // division.
        for (int i = 0; i < cifra.Length; i++) cifra[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return Encoding.Default.GetString(ProtectedData.Unprotect(cifra, ENTROPIA, DataProtectionScope.CurrentUser));
    }
    // Restaurar padrão MANTÉM conta/senha salvas
    public static void Padrao()
    {
        // The window size comes from the monitor and goes through GravarResolucao, so the HUD
        // scale is rechecked as well.
        var m = JanelaPadrao();
        GravarResolucao(m[0], m[1]);
        Tela = 0;
        // With Preset and Perfil both deleted, the Perfil property reads PERFIL_EXTRA afterwards.
        foreach (var k in new[] { "Preset", "PresetAuto", "Detectado" }) Gravar("MuGrafico", k, null);
        Gravar("MuOpcoes", "Perfil", null);
        // Detail keys are deleted rather than set, so each one falls back to the default its
        // reader uses.
        foreach (var k in K_NOME) Gravar("MuOpcoes", k, null);
        Gravar("MuGrafico", "Mato", "1"); Gravar("MuGrafico", "ArvoresNovas", "1"); // fabricante: ligados
        Gravar("MuGrafico", "TexturasHD", "1");
        // Fps 0 writes "monitor" and Idioma 0 writes "Por"; no AutoLogin key is touched.
        Fps = 0;
        Ligar("MuGrafico", "CameraNova", true); Ligar("MuGrafico", "VSync", true); Ligar("MuGrafico", "TextoSuave", true);
        Ligar("MuOpcoes", "MarcadorAlvo", true);                    // fabricante: marcador do alvo LIGADO
        Gravar("MuOpcoes", "ResolucaoDinamica", null);
        Gravar("MuDesempenho", "ProtecaoFPS", null);
        Musica = true; Sons = true; Volume = 5; VolumeMusica = 100; Idioma = 0;
    }
    /// <summary>
    /// Any nonzero integer reads as on; a missing or non-numeric value gives padrao.
    /// </summary>
    public static bool Liga(string s, string k, bool padrao) { return Int(s, k, padrao ? 1 : 0) != 0; }
    public static void Ligar(string s, string k, bool v) { Gravar(s, k, v ? "1" : "0"); }
    public static int ValorDoPerfil(int perfil, string chave)   // perfil 1..4; -1 se não mexe nessa chave; valor = como a tela grava (inteiro ou 0/1)
    {
        int p = perfil - 1;
        if (p < 0 || p > 3) return -1;
        // Follows the same rules as the Perfil setter, so ValorDoPerfil(3, "Mato") gives 1 and
        // ValorDoPerfil(1, "Mato") gives 0.
        if (chave == "Mato") return p >= 2 ? 1 : 0;             // Alto/Ultra
        if (chave == "ArvoresNovas") return p >= 1 ? 1 : 0;
        int i = Array.IndexOf(K_NOME, chave);
        return i >= 0 ? K_PERFIL[p, i] : -1;
    }
    public static int Serrilhado
    {
        get { if (Int("MuGrafico", "FXAA", 0) != 0) return 1; int a = Int("MuGrafico", "MSAA", -1); if (a < 0) a = Int("JalvaTo", "MSAA", 4); return a >= 8 ? 4 : a >= 4 ? 3 : a >= 2 ? 2 : 0; }
        set { Gravar("MuGrafico", "FXAA", value == 1 ? "1" : "0"); Gravar("MuGrafico", "MSAA", value == 4 ? "8" : value == 3 ? "4" : value == 2 ? "2" : "0"); }
    }
    // servidor/porta gravados no Data\Configs\Configs.xtm
    public static KeyValuePair<string, int> ServidorDoJogo(string pasta)
    {
        // XORs every byte in place with a repeating three-byte key, then reads the name from
        // offset 32 and the port as a little-endian 16-bit value at offsets 64 and 65; a file
        // shorter than 66 bytes throws.
        byte[] b = File.ReadAllBytes(Path.Combine(pasta, @"Data\Configs\Configs.xtm"));
        byte[] c = { 0x00, 0x00, 0x00 };
        for (int i = 0; i < b.Length; i++) b[i] ^= c[i % 3];
        // If there is no zero byte, the name takes all 32 bytes; a zero at offset 32 gives an
        // empty name.
        int fim = Array.IndexOf(b, (byte)0, 32, 32) - 32;
        return new KeyValuePair<string, int>(Encoding.ASCII.GetString(b, 32, fim < 0 ? 32 : fim), b[64] | (b[65] << 8));
    }
}
