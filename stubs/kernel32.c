/* Stand-in for the two Windows INI functions that GlassSettingsPanel imports from kernel32.dll.
   Under Mono, kernel32.dll resolves to the runtime itself, so this library is preloaded
   (LD_PRELOAD) and its GetPrivateProfileIntW and WritePrivateProfileStringW are found there.
   Strings arrive as UTF-16, as Mono passes CharSet.Unicode; the file is read and written as bytes.
   Section and key names match case-insensitively, with spaces around names and values ignored. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned short wchar16;

/* UTF-16 to a new UTF-8 string, surrogate pairs included. */
static char *utf8(const wchar16 *s)
{
    size_t n = 0, o = 0;
    while (s[n]) n++;
    char *r = malloc(n * 3 + 1);
    if (!r) return NULL;
    for (size_t i = 0; i < n; i++) {
        unsigned c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) r[o++] = (char)c;
        else if (c < 0x800) { r[o++] = (char)(0xC0 | c >> 6); r[o++] = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { r[o++] = (char)(0xE0 | c >> 12); r[o++] = (char)(0x80 | (c >> 6 & 63)); r[o++] = (char)(0x80 | (c & 63)); }
        else { r[o++] = (char)(0xF0 | c >> 18); r[o++] = (char)(0x80 | (c >> 12 & 63)); r[o++] = (char)(0x80 | (c >> 6 & 63)); r[o++] = (char)(0x80 | (c & 63)); }
    }
    r[o] = 0;
    return r;
}

static char *load(const char *path, size_t *size)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    size_t cap = 4096, n = 0, got;
    char *b = malloc(cap + 1);
    while (b && (got = fread(b + n, 1, cap - n, f)) > 0) {
        n += got;
        if (n == cap) { char *g = realloc(b, (cap *= 2) + 1); if (!g) { free(b); b = NULL; } else b = g; }
    }
    fclose(f);
    if (b) { b[n] = 0; *size = n; }
    return b;
}

/* Trims spaces and tabs from [*from, *to). */
static void trim(const char **from, const char **to)
{
    while (*from < *to && (**from == ' ' || **from == '\t')) (*from)++;
    while (*to > *from && ((*to)[-1] == ' ' || (*to)[-1] == '\t' || (*to)[-1] == '\r')) (*to)--;
}

static int same(const char *from, const char *to, const char *name)
{
    size_t n = strlen(name);
    return (size_t)(to - from) == n && strncasecmp(from, name, n) == 0;
}

/* Walks the lines of text. Sets *section_end to the end of the last non-blank line of the section
   (NULL when the section is missing); returns the start of the key's line, or NULL. */
static const char *find(const char *text, const char *section, const char *key, const char **section_end, const char **value)
{
    int inside = 0;
    *section_end = NULL;
    for (const char *line = text; *line; ) {
        const char *end = strchr(line, '\n'), *next;
        if (end) next = end + 1; else next = end = line + strlen(line);
        const char *a = line, *z = end;
        trim(&a, &z);
        if (a < z && *a == '[') {
            const char *close = memchr(a, ']', z - a);
            if (close) { const char *s = a + 1, *e = close; trim(&s, &e); inside = same(s, e, section); if (inside) *section_end = end; }
        } else if (inside && a < z) {
            *section_end = end;
            const char *eq = memchr(a, '=', z - a);
            if (eq) {
                const char *k = a, *ke = eq;
                trim(&k, &ke);
                if (same(k, ke, key)) { *value = eq + 1; return line; }
            }
        }
        line = next;
    }
    return NULL;
}

unsigned int GetPrivateProfileIntW(const wchar16 *section, const wchar16 *key, int fallback, const wchar16 *path)
{
    char *s = utf8(section), *k = utf8(key), *p = utf8(path), *text = NULL;
    size_t size;
    unsigned int result = (unsigned int)fallback;
    const char *section_end, *value;
    if (s && k && p && (text = load(p, &size)) && find(text, s, k, &section_end, &value)) {
        while (*value == ' ' || *value == '\t') value++;
        int negative = *value == '-';
        if (*value == '-' || *value == '+') value++;
        for (result = 0; isdigit((unsigned char)*value); value++) result = result * 10 + (unsigned int)(*value - '0');
        if (negative) result = 0u - result;
    }
    free(s); free(k); free(p); free(text);
    return result;
}

int WritePrivateProfileStringW(const wchar16 *section, const wchar16 *key, const wchar16 *value, const wchar16 *path)
{
    char *s = utf8(section), *k = utf8(key), *v = utf8(value), *p = utf8(path), *text = NULL;
    size_t size = 0;
    int ok = 0;
    /* A missing file is written new. */
    if (s && k && v && p && ((text = load(p, &size)) || (text = calloc(1, 1)))) {
        const char *section_end, *old, *nl = strstr(text, "\r\n") ? "\r\n" : "\n";
        const char *line = find(text, s, k, &section_end, &old), *keep, *rest;
        FILE *f = fopen(p, "wb");
        if (f) {
            if (line) {
                /* Replaces the key's line from its start to its line ending. */
                rest = strchr(line, '\n');
                if (!rest) rest = text + size; else if (rest > line && rest[-1] == '\r') rest--;
                keep = line;
                fwrite(text, 1, keep - text, f);
                fprintf(f, "%s=%s", k, v);
            } else if (section_end) {
                /* Adds the key after the last line of its section. */
                keep = rest = section_end;
                if (*rest == '\n' && rest > text && rest[-1] == '\r') keep = --rest;
                fwrite(text, 1, keep - text, f);
                fprintf(f, "%s%s=%s", nl, k, v);
            } else {
                /* Adds the section and the key at the end of the file. */
                rest = text + size;
                fwrite(text, 1, size, f);
                if (size && text[size - 1] != '\n') fputs(nl, f);
                fprintf(f, "[%s]%s%s=%s%s", s, nl, k, v, nl);
            }
            fwrite(rest, 1, text + size - rest, f);
            ok = !ferror(f);
            ok = fclose(f) == 0 && ok;
        }
    }
    free(s); free(k); free(v); free(p); free(text);
    return ok;
}
