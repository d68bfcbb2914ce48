/* Stand-in for Windows' kernel32.dll on Linux: the private-profile calls that CsWin32 declares,
 * reading and writing real INI files ([section] and key=value lines, names matched without
 * regard to case). Built as libkernel32.so by the Makefile beside it. */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = '\0';
    return s;
}

/* The name of the section that a trimmed line opens, or NULL when it opens none. */
static char *section_name(char *s)
{
    char *e;
    if (*s != '[' || (e = strchr(s, ']')) == NULL) return NULL;
    *e = '\0';
    return trim(s + 1);
}

/* The key of a trimmed key=value line, with *value set to its value; NULL for other lines. */
static char *key_name(char *s, char **value)
{
    char *eq = strchr(s, '=');
    if (eq == NULL) return NULL;
    *eq = '\0';
    *value = trim(eq + 1);
    return trim(s);
}

/* Copies the value of key in section into val; 0 when the file, section or key is missing. */
static int find_value(const char *section, const char *key, const char *file, char *val, size_t size)
{
    char line[4096], *s, *name, *value;
    int in = 0, found = 0;
    FILE *fp = fopen(file, "r");
    if (fp == NULL) return 0;
    while (!found && fgets(line, sizeof line, fp) != NULL) {
        s = trim(line);
        if ((name = section_name(s)) != NULL) {
            in = strcasecmp(name, section) == 0;
        }
        else if (in && (name = key_name(s, &value)) != NULL && strcasecmp(name, key) == 0) {
            snprintf(val, size, "%s", value);
            found = 1;
        }
    }
    fclose(fp);
    return found;
}

int GetPrivateProfileInt(const char *section, const char *key, int def, const char *file)
{
    char val[4096];
    if (!find_value(section, key, file, val, sizeof val)) return def;
    return (int)strtol(val, NULL, 10);
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *def,
                                     char *out, unsigned int size, const char *file)
{
    char val[4096];
    if (size == 0) return 0;
    if (!find_value(section, key, file, val, sizeof val)) snprintf(val, sizeof val, "%s", def ? def : "");
    snprintf(out, size, "%s", val);
    return (unsigned int)strlen(out);
}

/* Sets key in section to value, adding the file, section or key as needed; other lines stay. */
int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char line[4096], copy[4096], *s, *name, *old, *text = NULL;
    size_t len = 0;
    int in = 0, done = 0, written;
    FILE *fp = fopen(file, "r"), *out = open_memstream(&text, &len);
    while (fp != NULL && fgets(line, sizeof line, fp) != NULL) {
        snprintf(copy, sizeof copy, "%s", line);
        s = trim(copy);
        if ((name = section_name(s)) != NULL) {
            /* The key is new: it goes at the end of its section. */
            if (in && !done) done = fprintf(out, "%s=%s\n", key, value) > 0;
            in = strcasecmp(name, section) == 0;
        }
        else if (in && !done && (name = key_name(s, &old)) != NULL && strcasecmp(name, key) == 0) {
            done = fprintf(out, "%s=%s\n", key, value) > 0;
            continue;
        }
        fputs(line, out);
        if (strchr(line, '\n') == NULL) fputc('\n', out);
    }
    if (fp != NULL) fclose(fp);
    if (!done) {
        if (!in) fprintf(out, "[%s]\n", section);
        fprintf(out, "%s=%s\n", key, value);
    }
    fclose(out);
    written = (fp = fopen(file, "w")) != NULL && fwrite(text, 1, len, fp) == len;
    if (fp != NULL && fclose(fp) != 0) written = 0;
    free(text);
    return written;
}
