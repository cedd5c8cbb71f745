/*
 * Stand-in for the two kernel32 calls that CpcpDevice makes (Windows' INI file API), for Mono on Linux:
 * GetPrivateProfileInt and WritePrivateProfileString. Built as libkernel32.so beside CpcpService.exe.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Reads the whole file; NULL when it cannot be read. */
static char *read_file(const char *path, size_t *size)
{
    FILE *f = fopen(path, "rb");
    char *text;
    long length;

    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    length = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = malloc(length + 1);
    *size = fread(text, 1, length, f);
    text[*size] = '\0';
    fclose(f);
    return text;
}

/* Copies [start, end) without surrounding blanks into out. */
static void trimmed(const char *start, const char *end, char *out, size_t outSize)
{
    size_t n;

    while (start < end && isspace((unsigned char)*start))
        start++;
    while (end > start && isspace((unsigned char)end[-1]))
        end--;
    n = (size_t)(end - start) < outSize - 1 ? (size_t)(end - start) : outSize - 1;
    memcpy(out, start, n);
    out[n] = '\0';
}

/*
 * Walks the lines of text. Sets *sectionEnd to the offset after the last line of the section (-1 when the
 * section is missing) and, when the key is in it, lineStart and lineEnd to that line and value to its value.
 */
static void find_key(const char *text, const char *section, const char *key,
                     long *sectionEnd, long *lineStart, long *lineEnd, char *value, size_t valueSize)
{
    const char *line = text;
    int inSection = 0;
    char name[256];

    *sectionEnd = *lineStart = *lineEnd = -1;
    while (*line != '\0')
    {
        const char *end = strchr(line, '\n');
        const char *next = end ? end + 1 : line + strlen(line);
        const char *equals;

        if (end == NULL)
            end = next;
        trimmed(line, end, name, sizeof(name));
        if (name[0] == '[')
        {
            char *close = strchr(name, ']');
            if (close != NULL)
                *close = '\0';
            inSection = strcasecmp(name + 1, section) == 0;
            if (inSection)
                *sectionEnd = next - text;
        }
        else if (inSection)
        {
            if (name[0] != '\0')
                *sectionEnd = next - text;
            equals = memchr(line, '=', end - line);
            if (equals != NULL && *lineStart < 0)
            {
                trimmed(line, equals, name, sizeof(name));
                if (strcasecmp(name, key) == 0)
                {
                    *lineStart = line - text;
                    *lineEnd = next - text;
                    trimmed(equals + 1, end, value, valueSize);
                }
            }
        }
        line = next;
    }
}

unsigned int GetPrivateProfileInt(const char *appName, const char *keyName, int defaultValue, const char *fileName)
{
    size_t size;
    long sectionEnd, lineStart, lineEnd, number;
    char value[256], *parsed;
    char *text = read_file(fileName, &size);

    if (text == NULL)
        return defaultValue;
    find_key(text, appName, keyName, &sectionEnd, &lineStart, &lineEnd, value, sizeof(value));
    free(text);
    if (lineStart < 0)
        return defaultValue;
    number = strtol(value, &parsed, 10);
    return parsed == value ? defaultValue : (unsigned int)number;
}

int WritePrivateProfileString(const char *appName, const char *keyName, const char *value, const char *fileName)
{
    size_t size = 0;
    long sectionEnd, lineStart, lineEnd, at;
    char found[256];
    char *text = read_file(fileName, &size);
    FILE *f;
    int ok;

    if (text == NULL)
        text = calloc(1, 1);
    find_key(text, appName, keyName, &sectionEnd, &lineStart, &lineEnd, found, sizeof(found));
    f = fopen(fileName, "wb");
    if (f == NULL)
    {
        free(text);
        return 0;
    }
    if (lineStart >= 0)
    {
        fwrite(text, 1, lineStart, f);
        fprintf(f, "%s=%s\n", keyName, value);
        fputs(text + lineEnd, f);
    }
    else if (sectionEnd >= 0)
    {
        at = sectionEnd;
        fwrite(text, 1, at, f);
        if (at > 0 && text[at - 1] != '\n')
            fputc('\n', f);
        fprintf(f, "%s=%s\n", keyName, value);
        fputs(text + at, f);
    }
    else
    {
        fputs(text, f);
        if (size > 0 && text[size - 1] != '\n')
            fputc('\n', f);
        fprintf(f, "[%s]\n%s=%s\n", appName, keyName, value);
    }
    ok = fclose(f) == 0;
    free(text);
    return ok;
}
