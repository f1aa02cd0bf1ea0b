/*
 * Stand-in for the Win32 profile API of kernel32 (libkernel32.so, found by Mono for DllImport
 * "kernel32" and "kernel32.dll"), which these machines lack. It does the real INI-file work for
 * the four calls Ini declares. Section and key names match without regard to case, and spaces
 * around names and values are trimmed. Lines it does not change, such as text before the first
 * section, stay byte for byte. Strings arrive as UTF-8 and are stored as they come.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct
{
    char *text;         /* whole file, NUL-terminated */
    size_t size;
    char **lines;       /* start of each line, including its line ending */
    int count;
} ini_t;

static void load(ini_t *ini, const char *path)
{
    FILE *f = fopen(path, "rb");
    memset(ini, 0, sizeof *ini);
    ini->text = calloc(1, 1);
    if (f)
    {
        fseek(f, 0, SEEK_END);
        ini->size = (size_t)ftell(f);
        fseek(f, 0, SEEK_SET);
        ini->text = realloc(ini->text, ini->size + 1);
        ini->size = fread(ini->text, 1, ini->size, f);
        ini->text[ini->size] = 0;
        fclose(f);
    }
    ini->lines = malloc(sizeof(char *) * (ini->size + 2));
    for (char *p = ini->text; p < ini->text + ini->size; ini->count++)
    {
        ini->lines[ini->count] = p;
        char *end = memchr(p, '\n', ini->text + ini->size - p);
        p = end ? end + 1 : ini->text + ini->size;
    }
    ini->lines[ini->count] = ini->text + ini->size;
}

static void release(ini_t *ini)
{
    free(ini->text);
    free(ini->lines);
}

/* Trims the span [*start, *end) of spaces and line endings. */
static void trim(const char **start, const char **end)
{
    while (*start < *end && isspace((unsigned char)**start))
        (*start)++;
    while (*end > *start && isspace((unsigned char)(*end)[-1]))
        (*end)--;
}

static int same(const char *start, const char *end, const char *name)
{
    const char *n = name, *ne = name + strlen(name);
    trim(&n, &ne);
    return end - start == ne - n && strncasecmp(start, n, end - start) == 0;
}

/* The section name of line i in [*start, *end), or 0 when it is no section header. */
static int section_of(const ini_t *ini, int i, const char **start, const char **end)
{
    const char *s = ini->lines[i], *e = ini->lines[i + 1];
    trim(&s, &e);
    if (s == e || *s != '[')
        return 0;
    const char *close = memchr(s, ']', e - s);
    if (!close)
        return 0;
    *start = s + 1;
    *end = close;
    trim(start, end);
    return 1;
}

/* The key and value of line i, or 0 when it holds no key=value entry. */
static int entry_of(const ini_t *ini, int i, const char **key, const char **key_end, const char **value, const char **value_end)
{
    const char *s = ini->lines[i], *e = ini->lines[i + 1];
    trim(&s, &e);
    const char *eq = memchr(s, '=', e - s);
    if (s == e || *s == ';' || *s == '[' || !eq)
        return 0;
    *key = s;
    *key_end = eq;
    *value = eq + 1;
    *value_end = e;
    trim(key, key_end);
    trim(value, value_end);
    return 1;
}

/* The first line of the section's body (after its header), or -1 when it is absent. */
static int find_section(const ini_t *ini, const char *section)
{
    const char *s, *e;
    for (int i = 0; i < ini->count; i++)
        if (section_of(ini, i, &s, &e) && same(s, e, section))
            return i + 1;
    return -1;
}

static int section_end(const ini_t *ini, int body)
{
    const char *s, *e;
    int i = body;
    while (i < ini->count && !section_of(ini, i, &s, &e))
        i++;
    return i;
}

static int find_key(const ini_t *ini, int body, const char *key)
{
    const char *k, *ke, *v, *ve;
    for (int i = body, end = section_end(ini, body); i < end; i++)
        if (entry_of(ini, i, &k, &ke, &v, &ve) && same(k, ke, key))
            return i;
    return -1;
}

/* Copies text into buffer as far as size allows, with a NUL; returns the characters copied. */
static int copy_out(char *buffer, int size, const char *text, size_t length)
{
    if (size <= 0)
        return 0;
    if (length > (size_t)size - 1)
        length = (size_t)size - 1;
    memcpy(buffer, text, length);
    buffer[length] = 0;
    return (int)length;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *file)
{
    ini_t ini;
    const char *k, *ke, *v, *ve;
    int result;
    load(&ini, file);
    int body = find_section(&ini, section);
    int line = body < 0 ? -1 : find_key(&ini, body, key);
    if (line >= 0 && entry_of(&ini, line, &k, &ke, &v, &ve))
        result = copy_out(buffer, size, v, ve - v);
    else
        result = copy_out(buffer, size, def ? def : "", def ? strlen(def) : 0);
    release(&ini);
    return result;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    ini_t ini;
    load(&ini, file);
    int body = find_section(&ini, section);
    int replace = body < 0 ? -1 : find_key(&ini, body, key);
    int at, skip = 0;
    char added[4096] = "";
    if (replace >= 0)
    {
        at = replace;
        skip = 1;
    }
    else if (body >= 0)
    {
        at = section_end(&ini, body);
        while (at > body && strspn(ini.lines[at - 1], " \t\r\n") >= (size_t)(ini.lines[at] - ini.lines[at - 1]))
            at--;
    }
    else
    {
        at = ini.count;
        if (value)
            snprintf(added, sizeof added, "[%s]\n", section);
    }
    if (value)
        snprintf(added + strlen(added), sizeof added - strlen(added), "%s=%s\n", key, value);

    FILE *f = fopen(file, "wb");
    if (!f)
    {
        release(&ini);
        return 0;
    }
    fwrite(ini.text, 1, ini.lines[at] - ini.text, f);
    if (at > 0 && *added && ini.lines[at][-1] != '\n')
        fputc('\n', f);
    fputs(added, f);
    fwrite(ini.lines[at + skip], 1, ini.text + ini.size - ini.lines[at + skip], f);
    fclose(f);
    release(&ini);
    return 1;
}

/* Appends text and a NUL to a double-NUL list, as far as it fits with the final NUL. */
static void list_add(char *buffer, int size, int *length, const char *text, size_t count)
{
    if (*length + (int)count + 2 > size)
        count = size - *length - 2 > 0 ? (size_t)(size - *length - 2) : 0;
    if (*length + 2 > size)
        return;
    memcpy(buffer + *length, text, count);
    *length += (int)count;
    buffer[(*length)++] = 0;
}

int GetPrivateProfileSection(const char *section, char *buffer, int size, const char *file)
{
    ini_t ini;
    const char *k, *ke, *v, *ve;
    int length = 0;
    load(&ini, file);
    int body = find_section(&ini, section);
    for (int i = body, end = body < 0 ? body : section_end(&ini, body); i < end; i++)
    {
        if (entry_of(&ini, i, &k, &ke, &v, &ve))
        {
            char entry[4096];
            int n = snprintf(entry, sizeof entry, "%.*s=%.*s", (int)(ke - k), k, (int)(ve - v), v);
            list_add(buffer, size, &length, entry, (size_t)n);
        }
    }
    if (size > 0)
        buffer[length < size ? length : size - 1] = 0;
    release(&ini);
    return length;
}

int GetPrivateProfileSectionNamesA(char *buffer, int size, const char *file)
{
    ini_t ini;
    const char *s, *e;
    int length = 0;
    load(&ini, file);
    for (int i = 0; i < ini.count; i++)
        if (section_of(&ini, i, &s, &e))
            list_add(buffer, size, &length, s, (size_t)(e - s));
    if (size > 0)
        buffer[length < size ? length : size - 1] = 0;
    release(&ini);
    return length;
}
