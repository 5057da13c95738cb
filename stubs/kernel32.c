/* Stand-in for kernel32's WritePrivateProfileStringA, for Mono off Windows: sets key=value in
   [section] of an ini file, adding the section or key when missing and keeping the rest.
   src/Launcher.csproj builds it into libkernel32.so; stubs/Launcher.exe.config maps kernel32.dll to it. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static const char *skip(const char *p, const char *e)
{
    while (p < e && isspace((unsigned char)*p)) p++;
    return p;
}

static int same(const char *p, size_t n, const char *name)
{
    return n == strlen(name) && strncasecmp(p, name, n) == 0;
}

int WritePrivateProfileStringA(const char *section, const char *key, const char *value, const char *file)
{
    if (!section || !key || !value || !file) return 0;
    char *buf = NULL;
    size_t n = 0;
    FILE *f = fopen(file, "rb");
    if (f)
    {
        fseek(f, 0, SEEK_END);
        n = (size_t)ftell(f);
        fseek(f, 0, SEEK_SET);
        buf = malloc(n + 1);
        if (!buf || fread(buf, 1, n, f) != n) { fclose(f); free(buf); return 0; }
        fclose(f);
    }

    /* found: the section is there; ins: just past its last non-blank line; rs..re: the key's line */
    int in = 0, found = 0;
    size_t ins = n, rs = 0, re = 0, next;
    for (size_t pos = 0; pos < n; pos = next)
    {
        size_t end = pos;
        while (end < n && buf[end] != '\n') end++;
        next = end < n ? end + 1 : n;
        const char *e = buf + end;
        if (e > buf + pos && e[-1] == '\r') e--;
        const char *l = skip(buf + pos, e);
        if (l < e && *l == '[')
        {
            if (in) break;
            const char *r = memchr(l, ']', e - l);
            in = r && same(l + 1, r - l - 1, section);
            if (in) { found = 1; ins = next; }
            continue;
        }
        if (!in || l == e) continue;
        ins = next;
        const char *eq = memchr(l, '=', e - l);
        const char *k = eq;
        while (k && k > l && isspace((unsigned char)k[-1])) k--;
        if (k && same(l, k - l, key)) { rs = pos; re = e - buf; break; }
    }

    f = fopen(file, "wb");
    if (!f) { free(buf); return 0; }
    const char *nl = ins == n && n > 0 && buf[n - 1] != '\n' ? "\r\n" : "";
    if (re > 0)
    {
        fwrite(buf, 1, rs, f);
        fprintf(f, "%s=%s", key, value);
        fwrite(buf + re, 1, n - re, f);
    }
    else
    {
        fwrite(buf, 1, ins, f);
        if (found) fprintf(f, "%s%s=%s\r\n", nl, key, value);
        else fprintf(f, "%s[%s]\r\n%s=%s\r\n", nl, section, key, value);
        fwrite(buf + ins, 1, n - ins, f);
    }
    free(buf);
    return fclose(f) == 0;
}
