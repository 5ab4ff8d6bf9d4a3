/*
 * Stand-in, fora do Windows, das chamadas do Windows que o programa faz (kernel32/user32), levado
 * a elas por MuTraves_Setup.exe.config (dllmap):
 *   GetPrivateProfileStringW / WritePrivateProfileStringW: arquivo INI (texto UTF-8), nomes sem
 *     diferença de maiúsculas; o padrão quando falta a seção ou a chave; o valor cortado ao
 *     buffer; gravar cria o arquivo e a seção; valor nulo apaga a chave.
 *   EnumDisplaySettingsW: modos do display X (RandR): -1 o atual, 0..n-1 cada tamanho e
 *     frequência; FALSE depois do último e sem display.
 *   ReleaseCapture / SendMessage: nada (mover a janela sem borda é do gerenciador de janelas).
 * Compilado pelo MuTraves_Setup.csproj: gcc -shared -fPIC apiwin.c -lX11 -lXrandr
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xrandr.h>

typedef uint16_t wchar16;

/* ---------------------------------------------------------------- UTF-16 <-> UTF-8 */
static char *para_utf8(const wchar16 *w)
{
    size_t n = 0, i, o = 0;
    if (!w) return NULL;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) s[o++] = c;
        else if (c < 0x800) { s[o++] = 0xC0 | c >> 6; s[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { s[o++] = 0xE0 | c >> 12; s[o++] = 0x80 | (c >> 6 & 63); s[o++] = 0x80 | (c & 63); }
        else { s[o++] = 0xF0 | c >> 18; s[o++] = 0x80 | (c >> 12 & 63); s[o++] = 0x80 | (c >> 6 & 63); s[o++] = 0x80 | (c & 63); }
    }
    s[o] = 0;
    return s;
}

/* copia s (UTF-8) para w, no máximo n-1 unidades e o zero; devolve quantas copiou */
static int para_utf16(const char *s, wchar16 *w, int n)
{
    const unsigned char *p = (const unsigned char *)s;
    int o = 0;
    if (n <= 0) return 0;
    while (*p && o < n - 1) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18; c |= (*p++ & 63) << 12; c |= (*p++ & 63) << 6; c |= *p++ & 63; }
        else if (c >= 0xE0) { c = (c & 15) << 12; c |= (*p++ & 63) << 6; c |= *p++ & 63; }
        else if (c >= 0xC0) { c = (c & 31) << 6; c |= *p++ & 63; }
        if (c >= 0x10000) {
            if (o + 2 > n - 1) break;
            c -= 0x10000; w[o++] = 0xD800 + (c >> 10); w[o++] = 0xDC00 + (c & 1023);
        } else w[o++] = c;
    }
    w[o] = 0;
    return o;
}

/* ---------------------------------------------------------------- INI */
static char *caminho(const wchar16 *f)
{
    char *s = para_utf8(f), *p;
    for (p = s; p && *p; p++) if (*p == '\\') *p = '/';
    return s;
}

static char *apara(char *s)
{
    char *f;
    while (*s == ' ' || *s == '\t') s++;
    f = s + strlen(s);
    while (f > s && (f[-1] == ' ' || f[-1] == '\t' || f[-1] == '\r' || f[-1] == '\n')) *--f = 0;
    return s;
}

/* lê o arquivo inteiro em linhas; devolve o número de linhas */
static int ler_linhas(const char *arq, char ***linhas)
{
    FILE *f = fopen(arq, "rb");
    char buf[8192];
    int n = 0, cap = 0;
    *linhas = NULL;
    if (!f) return 0;
    while (fgets(buf, sizeof buf, f)) {
        if (n == cap) { cap = cap ? cap * 2 : 64; *linhas = realloc(*linhas, cap * sizeof(char *)); }
        buf[strcspn(buf, "\r\n")] = 0;
        (*linhas)[n++] = strdup(buf);
    }
    fclose(f);
    return n;
}

/* a linha é "[secao]"? */
static int eh_secao(const char *l, const char *secao)
{
    char tmp[8192], *t;
    strncpy(tmp, l, sizeof tmp - 1); tmp[sizeof tmp - 1] = 0;
    t = apara(tmp);
    if (*t != '[') return 0;
    if (!secao) return 1;
    char *fim = strchr(t, ']');
    if (!fim) return 0;
    *fim = 0;
    return strcasecmp(apara(t + 1), secao) == 0;
}

/* a linha é "chave=..."? devolve o valor */
static char *eh_chave(char *l, const char *chave)
{
    char *eq = strchr(l, '=');
    if (!eq) return NULL;
    size_t n = eq - l;
    char tmp[8192];
    if (n >= sizeof tmp) return NULL;
    memcpy(tmp, l, n); tmp[n] = 0;
    return strcasecmp(apara(tmp), chave) == 0 ? eq + 1 : NULL;
}

/* índice da linha da chave na seção (ou -1); *fim = onde a seção acaba (ou -1 sem seção) */
static int achar(char **linhas, int n, const char *secao, const char *chave, int *fim)
{
    int i, dentro = 0, achou = -1;
    *fim = -1;
    for (i = 0; i < n; i++) {
        if (eh_secao(linhas[i], NULL)) {
            if (dentro) break;
            dentro = eh_secao(linhas[i], secao);
            if (dentro) *fim = i + 1;
            continue;
        }
        if (!dentro) continue;
        if (*apara(linhas[i])) *fim = i + 1;
        if (achou < 0 && eh_chave(linhas[i], chave)) achou = i;
    }
    return achou;
}

static void liberar(char **linhas, int n)
{
    while (n > 0) free(linhas[--n]);
    free(linhas);
}

int GetPrivateProfileStringW(const wchar16 *s, const wchar16 *k, const wchar16 *d, wchar16 *r, int n, const wchar16 *f)
{
    char *secao = para_utf8(s), *chave = para_utf8(k), *arq = caminho(f), **linhas, *valor = NULL;
    int fim, qtd = ler_linhas(arq ? arq : "", &linhas), i, ret;
    if (secao && chave && (i = achar(linhas, qtd, secao, chave, &fim)) >= 0) valor = apara(eh_chave(linhas[i], chave));
    if (valor) ret = para_utf16(valor, r, n);
    else { char *p = para_utf8(d); ret = para_utf16(p ? apara(p) : "", r, n); free(p); }
    liberar(linhas, qtd); free(secao); free(chave); free(arq);
    return ret;
}

int WritePrivateProfileStringW(const wchar16 *s, const wchar16 *k, const wchar16 *v, const wchar16 *f)
{
    char *secao = para_utf8(s), *chave = para_utf8(k), *valor = para_utf8(v), *arq = caminho(f), **linhas;
    int fim, qtd, i, j, ok = 0;
    FILE *o;
    if (!secao || !chave || !arq) goto sai;
    qtd = ler_linhas(arq, &linhas);
    i = achar(linhas, qtd, secao, chave, &fim);
    o = fopen(arq, "wb");
    if (!o) { liberar(linhas, qtd); goto sai; }
    for (j = 0; j < qtd; j++) {
        if (j == i) {
            if (valor) fprintf(o, "%s=%s\r\n", chave, valor);
            continue;
        }
        if (j == fim && i < 0 && valor) fprintf(o, "%s=%s\r\n", chave, valor);
        fprintf(o, "%s\r\n", linhas[j]);
    }
    if (fim == qtd && i < 0 && valor) fprintf(o, "%s=%s\r\n", chave, valor);
    if (fim < 0 && valor) fprintf(o, "[%s]\r\n%s=%s\r\n", secao, chave, valor);
    ok = fclose(o) == 0;
    liberar(linhas, qtd);
sai:
    free(secao); free(chave); free(valor); free(arq);
    return ok;
}

/* ---------------------------------------------------------------- display */
/* posições dos campos no DEVMODEW (as mesmas da struct DEVMODE do ConfigJogo) */
enum { BITS = 168, LARGURA = 172, ALTURA = 176, FREQUENCIA = 184 };

static void por(unsigned char *dm, int pos, int v) { memcpy(dm + pos, &v, 4); }

int EnumDisplaySettingsW(const wchar16 *dispositivo, int modo, unsigned char *dm)
{
    Display *x = XOpenDisplay(NULL);
    int tela, bits = 32, ok = 0, evento, erro, nf, ns, i, j, nr, w = 0, h = 0, hz = 0;
    XPixmapFormatValues *fmt;
    (void)dispositivo;
    if (!x) return 0;
    tela = DefaultScreen(x);
    fmt = XListPixmapFormats(x, &nf);
    for (i = 0; i < nf; i++) if (fmt[i].depth == DefaultDepth(x, tela)) bits = fmt[i].bits_per_pixel;
    if (fmt) XFree(fmt);

    if (modo == -1) {
        w = DisplayWidth(x, tela); h = DisplayHeight(x, tela); ok = 1;
        if (XRRQueryExtension(x, &evento, &erro)) {
            XRRScreenConfiguration *c = XRRGetScreenInfo(x, RootWindow(x, tela));
            if (c) { hz = XRRConfigCurrentRate(c); XRRFreeScreenConfigInfo(c); }
        }
    } else if (modo >= 0 && XRRQueryExtension(x, &evento, &erro)) {
        /* cada tamanho em cada uma das suas frequências (um modo só se não houver frequência) */
        XRRScreenSize *t = XRRSizes(x, tela, &ns);
        for (i = 0; i < ns && !ok; i++) {
            short *r = XRRRates(x, tela, i, &nr);
            for (j = 0; j < (nr ? nr : 1); j++, modo--) {
                if (modo == 0) { w = t[i].width; h = t[i].height; hz = nr ? r[j] : 0; ok = 1; break; }
            }
        }
    }
    XCloseDisplay(x);
    if (!ok) return 0;
    por(dm, BITS, bits); por(dm, LARGURA, w); por(dm, ALTURA, h); por(dm, FREQUENCIA, hz);
    return 1;
}

int ReleaseCapture(void) { return 1; }

void *SendMessage(void *janela, int mensagem, void *w, void *l) { (void)janela; (void)mensagem; (void)w; (void)l; return 0; }
