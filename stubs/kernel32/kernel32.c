/*
 * Stand-in for Windows kernel32.dll, built as libkernel32.so for Mono: only the two profile
 * (INI file) functions that ConfigHelper.ReadWriteInI calls, GetPrivateProfileString and
 * WritePrivateProfileString. Names and values are raw bytes (UTF-8), each may be NULL; names
 * match regardless of case; whitespace around names and values is trimmed; lines that are
 * neither "[section]" nor "key=value" stay as they are. As on Windows, a write with a NULL section
 * only flushes, which here changes nothing.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef struct { char *d; size_t n, cap; } Buf;

enum { OTHER, SECTION, KEY };

typedef struct {
    const char *text; size_t len;   /* the line without its end */
    const char *eol; size_t eollen; /* "\n", "\r\n" or "" on the last line */
    int kind;
    const char *name; size_t namelen;
    const char *value; size_t valuelen;
} Line;

static void put(Buf *b, const char *s, size_t n)
{
    if (b->n + n + 1 > b->cap) {
        b->cap = (b->n + n + 1) * 2;
        b->d = realloc(b->d, b->cap);
    }
    memcpy(b->d + b->n, s, n);
    b->n += n;
}

static void insert(Buf *b, size_t at, const char *s, size_t n)
{
    put(b, s, n);
    memmove(b->d + at + n, b->d + at, b->n - n - at);
    memcpy(b->d + at, s, n);
}

static const char *trim(const char *s, size_t *n)
{
    while (*n > 0 && isspace((unsigned char)*s)) { s++; (*n)--; }
    while (*n > 0 && isspace((unsigned char)s[*n - 1])) (*n)--;
    return s;
}

static int same(const char *a, size_t alen, const char *b)
{
    return b != NULL && strlen(b) == alen && strncasecmp(a, b, alen) == 0;
}

static void classify(Line *l)
{
    size_t n = l->len;
    const char *s = trim(l->text, &n);
    const char *eq = memchr(s, '=', n);
    const char *close = n > 0 ? memchr(s, ']', n) : NULL;
    l->kind = OTHER;
    if (n > 0 && s[0] == '[' && close != NULL) {
        l->kind = SECTION;
        l->namelen = close - s - 1;
        l->name = trim(s + 1, &l->namelen);
    } else if (eq != NULL) {
        l->kind = KEY;
        l->namelen = eq - s;
        l->name = trim(s, &l->namelen);
        l->valuelen = n - (eq - s) - 1;
        l->value = trim(eq + 1, &l->valuelen);
    }
}

/* Reads the whole file and splits it into lines; a missing file has none. */
static Line *load(const char *file, char **text, size_t *count)
{
    FILE *f = fopen(file, "rb");
    size_t size = 0, cap = 0, i = 0;
    Line *lines = NULL;
    *text = NULL;
    *count = 0;
    if (f != NULL) {
        fseek(f, 0, SEEK_END);
        size = ftell(f);
        fseek(f, 0, SEEK_SET);
        *text = malloc(size + 1);
        size = fread(*text, 1, size, f);
        fclose(f);
    }
    while (i < size) {
        const char *start = *text + i;
        const char *nl = memchr(start, '\n', size - i);
        size_t len = nl != NULL ? (size_t)(nl - start) : size - i;
        Line l;
        memset(&l, 0, sizeof l);
        l.text = start;
        l.len = len;
        l.eol = start + len;
        l.eollen = nl != NULL ? 1 : 0;
        if (len > 0 && start[len - 1] == '\r') { l.len--; l.eol--; l.eollen++; }
        classify(&l);
        if (*count == cap) {
            cap = cap * 2 + 16;
            lines = realloc(lines, cap * sizeof(Line));
        }
        lines[(*count)++] = l;
        i += len + (nl != NULL ? 1 : 0);
    }
    return lines;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *file)
{
    char *text;
    size_t count, i;
    Line *lines;
    Buf out = { NULL, 0, 0 };
    int insection = 0, found = 0, copied;

    if (buffer == NULL || size <= 0) return 0;
    lines = load(file, &text, &count);
    for (i = 0; i < count && !found; i++) {
        Line *l = &lines[i];
        if (l->kind == SECTION) {
            insection = same(l->name, l->namelen, section);
            if (section == NULL) { put(&out, l->name, l->namelen); put(&out, "", 1); }
        } else if (l->kind == KEY && insection) {
            if (key == NULL) { put(&out, l->name, l->namelen); put(&out, "", 1); }
            else if (same(l->name, l->namelen, key)) { put(&out, l->value, l->valuelen); found = 1; }
        }
    }
    if (section == NULL || key == NULL) {
        /* A list: each name ends with NUL, and one more NUL ends the list. */
        copied = out.n < (size_t)size - 1 ? (int)out.n : size - 1;
        if (out.n > 0) memcpy(buffer, out.d, copied);
        buffer[copied] = '\0';
        if (copied + 1 < size) buffer[copied + 1] = '\0';
    } else {
        const char *value = found && out.n > 0 ? out.d : (found || def == NULL ? "" : def);
        size_t n = found ? out.n : strlen(value);
        copied = n < (size_t)size - 1 ? (int)n : size - 1;
        memcpy(buffer, value, copied);
        buffer[copied] = '\0';
    }
    free(out.d);
    free(lines);
    free(text);
    return copied;
}

/* Writes a line with its own end; a last line without one gets "\r\n". */
static void putline(Buf *b, const Line *l, const char *text, size_t len)
{
    put(b, text, len);
    if (l->eollen > 0) put(b, l->eol, l->eollen); else put(b, "\r\n", 2);
}

int WritePrivateProfileString(const char *section, const char *key, const char *value,
                              const char *file)
{
    char *text;
    size_t count, i, at = 0;
    Line *lines = load(file, &text, &count);
    Buf out = { NULL, 0, 0 }, add = { NULL, 0, 0 };
    int insection = 0, changed = 0, done = 0, ok = 1;
    int whole = key == NULL; /* removes the whole section */

    if (section != NULL && key != NULL && value != NULL) {
        put(&add, key, strlen(key));
        put(&add, "=", 1);
        put(&add, value, strlen(value));
    }
    for (i = 0; i < count; i++) {
        Line *l = &lines[i];
        if (l->kind == SECTION)
            insection = same(l->name, l->namelen, section);
        if (insection && whole) {
            changed = 1;
        } else if (l->kind == KEY && insection && !done && same(l->name, l->namelen, key)) {
            /* The key is replaced where it stands, or dropped for a NULL value. */
            if (add.n > 0) putline(&out, l, add.d, add.n);
            changed = done = 1;
        } else {
            putline(&out, l, l->text, l->len);
            /* A new key goes after the last key of its section. */
            if (insection && !done && l->kind != OTHER) at = out.n;
        }
    }
    if (add.n > 0 && !done) {
        put(&add, "\r\n", 2);
        if (at == 0) {
            /* A new section goes at the end, with the key under it. */
            put(&out, "[", 1);
            put(&out, section, strlen(section));
            put(&out, "]\r\n", 3);
            at = out.n;
        }
        insert(&out, at, add.d, add.n);
        changed = 1;
    }
    if (changed) {
        FILE *f = fopen(file, "wb");
        ok = f != NULL && fwrite(out.d, 1, out.n, f) == out.n;
        if (f != NULL && fclose(f) != 0) ok = 0;
    }
    free(add.d);
    free(out.d);
    free(lines);
    free(text);
    return ok;
}
