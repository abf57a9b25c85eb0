/* 替身：Windows kernel32.dll 的兩個函式，給 Mono 在 Linux 上用（src/App.config 的 dllmap）。
 * AttachConsole：這裡的行程本來就寫到父行程的終端機，直接回成功。
 * WritePrivateProfileStringA：真的改寫 INI 檔（區段與鍵不分大小寫，其他行原樣保留）。
 * 建置時以 gcc 編成 libkernel32.so 放在 Launcher.exe 旁邊。 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

int AttachConsole(int pid)
{
    (void)pid;
    return 1;
}

typedef struct { char *s; size_t n, cap; } buf_t;

static void put(buf_t *b, const char *s, size_t n)
{
    if (b->n + n + 1 > b->cap)
    {
        b->cap = (b->n + n + 1) * 2;
        b->s = realloc(b->s, b->cap);
    }
    memcpy(b->s + b->n, s, n);
    b->n += n;
    b->s[b->n] = 0;
}

static void puts0(buf_t *b, const char *s) { put(b, s, strlen(s)); }

/* [p, e) 去掉前後空白 */
static void trim(const char **p, const char **e)
{
    while (*p < *e && isspace((unsigned char)**p)) (*p)++;
    while (*e > *p && isspace((unsigned char)(*e)[-1])) (*e)--;
}

static int same(const char *p, const char *e, const char *name)
{
    size_t n = strlen(name);
    return (size_t)(e - p) == n && strncasecmp(p, name, n) == 0;
}

/* 這一行是區段標頭時回傳 1，並給出名稱範圍 */
static int header(const char *p, const char *e, const char **np, const char **ne)
{
    trim(&p, &e);
    if (p >= e || *p != '[') return 0;
    const char *c = memchr(p, ']', e - p);
    if (!c) return 0;
    *np = p + 1; *ne = c;
    trim(np, ne);
    return 1;
}

/* 在 out 的 at 位置（區段最後一個非空白行之後）插入 key=value */
static void append_key(buf_t *out, size_t at, const char *key, const char *value, const char *eol)
{
    buf_t rest = {0};
    put(&rest, out->s + at, out->n - at);
    out->n = at;
    if (at > 0 && out->s[at - 1] != '\n') puts0(out, eol);
    puts0(out, key); puts0(out, "="); puts0(out, value); puts0(out, eol);
    if (rest.n) put(out, rest.s, rest.n);
    free(rest.s);
}

int WritePrivateProfileStringA(const char *section, const char *key, const char *value, const char *file)
{
    if (!section || !key || !file) return 0;
    if (!value) value = "";
    char *text = NULL; size_t len = 0;
    FILE *f = fopen(file, "rb");
    if (f)
    {
        fseek(f, 0, SEEK_END); long l = ftell(f); fseek(f, 0, SEEK_SET);
        if (l < 0) l = 0;
        text = malloc(l + 1);
        len = fread(text, 1, l, f);
        text[len] = 0;
        fclose(f);
    }
    else { text = malloc(1); text[0] = 0; }

    /* 沿用檔案原本的換行；沒有時用 CRLF */
    const char *eol = "\r\n";
    const char *lf = memchr(text, '\n', len);
    if (lf && (lf == text || lf[-1] != '\r')) eol = "\n";

    buf_t out = {0};
    int inSec = 0, done = 0;
    size_t lastKeep = 0; /* 區段內最後一個非空白行結束的位置（out 中） */
    const char *p = text, *end = text + len;
    while (p < end)
    {
        const char *nl = memchr(p, '\n', end - p);
        const char *le = nl ? nl + 1 : end;   /* 含換行 */
        const char *ce = nl ? nl : end;       /* 內容結尾 */
        if (ce > p && ce[-1] == '\r') ce--;
        const char *np, *ne;
        if (!done && header(p, ce, &np, &ne))
        {
            if (inSec)
            { /* 區段內沒有這個鍵：接在區段最後一行之後 */
                append_key(&out, lastKeep, key, value, eol);
                done = 1; inSec = 0;
            }
            else if (same(np, ne, section)) inSec = 1;
            put(&out, p, le - p);
            if (inSec) lastKeep = out.n;
            p = le;
            continue;
        }
        if (inSec && !done)
        {
            const char *eq = memchr(p, '=', ce - p);
            if (eq)
            {
                const char *kp = p, *ke = eq;
                trim(&kp, &ke);
                if (same(kp, ke, key))
                {
                    puts0(&out, key); puts0(&out, "="); puts0(&out, value);
                    put(&out, ce, le - ce); /* 原本的換行 */
                    done = 1; inSec = 0;
                    p = le;
                    continue;
                }
            }
            put(&out, p, le - p);
            const char *tp = p, *te = ce;
            trim(&tp, &te);
            if (tp < te) lastKeep = out.n;
            p = le;
            continue;
        }
        put(&out, p, le - p);
        p = le;
    }
    if (!done)
    {
        if (inSec)
            append_key(&out, lastKeep, key, value, eol); /* 區段在檔尾 */
        else
        { /* 沒有這個區段：加在檔尾 */
            if (out.n > 0 && out.s[out.n - 1] != '\n') puts0(&out, eol);
            puts0(&out, "["); puts0(&out, section); puts0(&out, "]"); puts0(&out, eol);
            puts0(&out, key); puts0(&out, "="); puts0(&out, value); puts0(&out, eol);
        }
    }
    free(text);

    f = fopen(file, "wb");
    if (!f) { free(out.s); return 0; }
    size_t w = out.n ? fwrite(out.s, 1, out.n, f) : 0;
    int ok = fclose(f) == 0 && w == out.n;
    free(out.s);
    return ok;
}
