/*
 * Stand-in for the kernel32 profile functions GetPrivateProfileString and
 * WritePrivateProfileString that the peripheral window's IniFiles calls: plain INI file
 * work on Linux ("[section]" lines, "key=value" lines, section and key names matched
 * without regard to case, blanks around names and values ignored).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = '\0';
    return s;
}

/* Reads the whole file into a NUL-terminated buffer; NULL when it cannot be read. */
static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *buf;
    long n;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(n + 1);
    if (buf) buf[fread(buf, 1, n, f)] = '\0';
    fclose(f);
    return buf;
}

/* Whether LINE is "[SECTION]"; *is_section tells whether it is a section line at all. */
static int section_is(const char *line, const char *section, int *is_section)
{
    char tmp[1024], *t;
    const char *close;
    *is_section = 0;
    while (isspace((unsigned char)*line)) line++;
    if (*line != '[' || !(close = strchr(line, ']'))) return 0;
    *is_section = 1;
    snprintf(tmp, sizeof tmp, "%.*s", (int)(close - line - 1), line + 1);
    t = trim(tmp);
    return strcasecmp(t, section) == 0;
}

/* Whether LINE is "KEY=..."; *value points past the '=' when it is. */
static int key_is(const char *line, const char *key, const char **value)
{
    char tmp[1024];
    const char *eq = strchr(line, '=');
    if (!eq || *line == ';') return 0;
    snprintf(tmp, sizeof tmp, "%.*s", (int)(eq - line), line);
    if (strcasecmp(trim(tmp), key) != 0) return 0;
    *value = eq + 1;
    return 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *path)
{
    char *buf = read_all(path), *line, *next, val[4096], *v;
    const char *found = def ? def : "", *raw;
    int in_section = 0, is_section, n;
    if (size <= 0) return 0;
    if (buf && section && key) {
        for (line = buf; line; line = next) {
            next = strchr(line, '\n');
            if (next) *next++ = '\0';
            if (section_is(line, section, &is_section) || is_section) {
                in_section = !!section_is(line, section, &is_section);
                continue;
            }
            if (in_section && key_is(line, key, &raw)) {
                snprintf(val, sizeof val, "%s", raw);
                v = trim(val);
                n = strlen(v);
                if (n >= 2 && ((v[0] == '"' && v[n - 1] == '"') || (v[0] == '\'' && v[n - 1] == '\''))) {
                    v[n - 1] = '\0';
                    v++;
                }
                found = v;
                break;
            }
        }
    }
    snprintf(ret, size, "%s", found);
    free(buf);
    return strlen(ret);
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    char *buf = read_all(path), *line, *next, *tmp_path;
    const char *raw;
    int in_section = 0, is_section, written = 0, seen_section = 0;
    FILE *out;
    if (!section || !key || !value) { free(buf); return 0; }
    tmp_path = malloc(strlen(path) + 8);
    sprintf(tmp_path, "%s.tmp", path);
    out = fopen(tmp_path, "wb");
    if (!out) { free(buf); free(tmp_path); return 0; }
    for (line = buf; line && *line; line = next) {
        next = strchr(line, '\n');
        if (next) *next++ = '\0';
        if (section_is(line, section, &is_section) || is_section) {
            int match = section_is(line, section, &is_section);
            if (in_section && !written) { fprintf(out, "%s=%s\n", key, value); written = 1; }
            in_section = match;
            seen_section |= match;
        }
        else if (in_section && !written && key_is(line, key, &raw)) {
            fprintf(out, "%s=%s\n", key, value);
            written = 1;
            continue;
        }
        fprintf(out, "%s\n", line);
    }
    if (!written) {
        if (!seen_section) fprintf(out, "[%s]\n", section);
        fprintf(out, "%s=%s\n", key, value);
    }
    fclose(out);
    free(buf);
    written = rename(tmp_path, path) == 0;
    free(tmp_path);
    return written;
}
