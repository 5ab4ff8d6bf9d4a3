/*
 * Translates interface text at runtime. Each string is written in Portuguese and looked up in an
 * embedded JSON catalogue for the language chosen once at startup, from the game's LangSelection
 * or else the Windows UI language. F formats translated templates with that language's culture.
 * Erro turns exceptions into user messages and passes through the text of ErroDisco and of
 * exceptions marked by Nosso.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Collections.Generic;

public static class L
{
    // idioma: LangSelection (Por/Eng/Spn/Vie) — a MESMA seleção do jogo.
    // Outros valores caem no Windows: pt->Por, es->Spn, vi->Vie, resto Eng.
    static string Inicial()
    {
        // Any failure reading the registry, or a value not in IDIOMAS, falls back to the Windows
        // language.
        try { var r = ConfigJogo.RegTexto("LangSelection", null); if (r != null && Array.Exists(ConfigJogo.IDIOMAS, i => i.Equals(r, StringComparison.OrdinalIgnoreCase))) return r; } catch { }
        return DoWindows();
    }
    public static string DoWindows()
    {
        switch (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
        {
            case "pt": return "Por"; case "es": return "Spn"; case "vi": return "Vie"; default: return "Eng";
        }
    }
    public static System.Globalization.CultureInfo Cultura { get { return new System.Globalization.CultureInfo(Idioma == "Eng" ? "en-US" : Idioma == "Spn" ? "es-ES" : Idioma == "Vie" ? "vi-VN" : "pt-BR"); } }
    /// <summary>
    /// Set once from Inicial when the class is first used; later registry changes are not picked up
    /// unless this field is assigned.
    /// </summary>
    public static string Idioma = Inicial();
    static Dictionary<string, object> catalogo;
    public static string T(string pt)
    {
        if (catalogo == null)
        {
            catalogo = new Dictionary<string, object>();
            // catalogo is set to an empty dictionary before loading, so a missing or malformed
            // resource is tried only once, and every text then comes back in Portuguese.
            try { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("textos.json")) using (var r = new StreamReader(s, Encoding.UTF8)) catalogo = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(r.ReadToEnd()); }
            catch { }
        }
        object o; if (catalogo.TryGetValue(pt, out o))
        {
            var d = o as Dictionary<string, object>;
            object v;
            // Translations are keyed by the Portuguese text and hold lowercase language codes such
            // as "eng"; a missing or empty entry returns pt.
            if (d != null && d.TryGetValue(Idioma.ToLowerInvariant(), out v) && v is string && ((string)v).Length > 0) return (string)v;
        }
        return pt;
    }
    // marca a exceção como nossa (Data["mu"]=true): Erro() mostra a mensagem dela como está
    public static T Nosso<T>(T e) where T : Exception { e.Data["mu"] = true; return e; }
    public static string Erro(Exception e)
    {
        if (e is System.Net.WebException) return T("Sem conexão com o servidor de atualização. Verifique a internet.");
        // ErroDisco is an IOException, so it has to be checked before the IOException branch, or
        // its own title and detail would be replaced.
        if (e is ErroDisco || e.Data.Contains("mu")) return e.Message;
        if (e is UnauthorizedAccessException) return T("Sem permissão para usar um arquivo ou pasta do jogo. Feche outros programas e tente de novo.");
        if (e is IOException) return T("Não foi possível ler ou gravar um arquivo do jogo. Verifique o espaço do disco e se outro programa o está usando.");
        // HResult prints as eight hex digits, so -1 becomes 0xFFFFFFFF.
        return F("Erro inesperado (código {0}). Os detalhes estão no launcher.log.", "0x" + e.HResult.ToString("X8"));
    }
    public static string F(string pt, params object[] a) { return String.Format(Cultura, T(pt), a); }
}
