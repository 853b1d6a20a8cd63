/* Stand-in for the four functions of Windows' kernel32 that Ini.IniFile calls, built into
 * libkernel32.so where Windows is not: GetPrivateProfileString, WritePrivateProfileString,
 * FindFirstFile and FindClose, with single-byte strings. A Windows path's drive ("C:") is mapped
 * to the folder that the environment variable KERNEL32_DRIVE_ROOT names, the root folder when it
 * is unset, and its backslashes to slashes. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <fnmatch.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;

typedef struct {
    uint32_t dwFileAttributes;
    FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
    uint32_t nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1;
    char cFileName[260];
    char cAlternateFileName[14];
} WIN32_FIND_DATAA;

static char *map_path(const char *path)
{
    const char *root = "";
    if (isalpha((unsigned char)path[0]) && path[1] == ':') {
        root = getenv("KERNEL32_DRIVE_ROOT") ? getenv("KERNEL32_DRIVE_ROOT") : "";
        path += 2;
    }
    char *mapped = malloc(strlen(root) + strlen(path) + 1);
    strcpy(mapped, root);
    for (char *p = strcat(mapped, path) + strlen(root); *p; p++)
        if (*p == '\\')
            *p = '/';
    return mapped;
}

/* Reads a whole file as lines, without their line ends; returns the count, or -1 when absent. */
static int read_lines(const char *path, char ***lines)
{
    FILE *f = fopen(path, "r");
    if (!f)
        return -1;
    int count = 0;
    char *line = NULL;
    size_t capacity = 0;
    ssize_t length;
    *lines = NULL;
    while ((length = getline(&line, &capacity, f)) >= 0) {
        while (length > 0 && (line[length - 1] == '\n' || line[length - 1] == '\r'))
            line[--length] = '\0';
        *lines = realloc(*lines, (count + 1) * sizeof(char *));
        (*lines)[count++] = strdup(line);
    }
    free(line);
    fclose(f);
    return count;
}

static void free_lines(char **lines, int count)
{
    for (int i = 0; i < count; i++)
        free(lines[i]);
    free(lines);
}

/* Cuts the white space around s in place and returns its start. */
static char *trim(char *s)
{
    while (isspace((unsigned char)*s))
        s++;
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

/* The section that a "[name]" line opens, cut in place, or NULL for any other line. */
static char *section_of(char *line)
{
    line = trim(line);
    char *close = strchr(line, ']');
    if (*line != '[' || !close)
        return NULL;
    *close = '\0';
    return trim(line + 1);
}

/* The value of a "key = value" line whose key is the one asked for, cut in place, or NULL. */
static char *value_of(char *line, const char *key)
{
    char *equals = strchr(line, '=');
    if (!equals)
        return NULL;
    *equals = '\0';
    return strcasecmp(trim(line), key) == 0 ? trim(equals + 1) : NULL;
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *def,
                                     char *returned, unsigned int size, const char *file)
{
    char *path = map_path(file), **lines = NULL, *found = NULL;
    int count = read_lines(path, &lines), in_section = 0;
    const char *value = def ? def : "";
    size_t length = strlen(value);
    for (int i = 0; i < count && !found; i++) {
        char *name = section_of(lines[i]);
        if (name)
            in_section = strcasecmp(name, section) == 0;
        else if (in_section && (found = value_of(lines[i], key)) != NULL) {
            value = found;
            length = strlen(found);
            if (length >= 2 && (found[0] == '"' || found[0] == '\'') && found[length - 1] == found[0]) {
                value++;
                length -= 2;
            }
        }
    }
    if (size == 0)
        length = 0;
    else {
        if (length > size - 1)
            length = size - 1;
        memcpy(returned, value, length);
        returned[length] = '\0';
    }
    free_lines(lines, count);
    free(path);
    return (unsigned int)length;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char *path = map_path(file), **lines = NULL;
    int count = read_lines(path, &lines), in_section = 0, seen = 0, done = 0;
    FILE *f = fopen(path, "w");
    free(path);
    if (!f) {
        free_lines(lines, count);
        return 0;
    }
    for (int i = 0; i < count; i++) {
        char *line = strdup(lines[i]), *name = section_of(line);
        if (name) {
            if (in_section && !done && value)
                fprintf(f, "%s=%s\r\n", key, value);
            done |= in_section;
            in_section = strcasecmp(name, section) == 0;
            seen |= in_section;
        } else if (in_section && !done && value_of(line, key)) {
            if (value)
                fprintf(f, "%s=%s\r\n", key, value);
            done = 1;
            free(line);
            continue;
        }
        fprintf(f, "%s\r\n", lines[i]);
        free(line);
    }
    if (!done && value) {
        if (!seen)
            fprintf(f, "[%s]\r\n", section);
        fprintf(f, "%s=%s\r\n", key, value);
    }
    free_lines(lines, count);
    return fclose(f) == 0;
}

static void to_filetime(time_t t, FILETIME *filetime)
{
    uint64_t ticks = ((uint64_t)t + 11644473600ULL) * 10000000ULL;
    filetime->dwLowDateTime = (uint32_t)ticks;
    filetime->dwHighDateTime = (uint32_t)(ticks >> 32);
}

/* Fills data with the first entry, in name order, that the pattern's last part matches, case
 * aside. Returns the open search handle, or INVALID_HANDLE_VALUE (-1) when nothing matches. */
void *FindFirstFile(const char *pattern, WIN32_FIND_DATAA *data)
{
    char *path = map_path(pattern), *slash = strrchr(path, '/'), *first = NULL;
    const char *folder = slash ? (slash == path ? "/" : path) : ".", *wildcard = slash ? slash + 1 : path;
    if (slash)
        *slash = '\0';
    DIR *dir = opendir(folder);
    struct dirent *entry;
    while (dir && (entry = readdir(dir)) != NULL)
        if (fnmatch(wildcard, entry->d_name, FNM_CASEFOLD) == 0 && (!first || strcmp(entry->d_name, first) < 0)) {
            free(first);
            first = strdup(entry->d_name);
        }
    struct stat st;
    char *full = NULL;
    if (first && asprintf(&full, "%s/%s", folder, first) >= 0 && stat(full, &st) == 0) {
        memset(data, 0, sizeof *data);
        data->dwFileAttributes = S_ISDIR(st.st_mode) ? 0x10 : 0x80;
        data->nFileSizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
        data->nFileSizeLow = (uint32_t)st.st_size;
        to_filetime(st.st_ctime, &data->ftCreationTime);
        to_filetime(st.st_atime, &data->ftLastAccessTime);
        to_filetime(st.st_mtime, &data->ftLastWriteTime);
        strncpy(data->cFileName, first, sizeof data->cFileName - 1);
    } else if (dir) {
        closedir(dir);
        dir = NULL;
    }
    free(full);
    free(first);
    free(path);
    return dir ? (void *)dir : (void *)(intptr_t)-1;
}

int FindClose(void *handle)
{
    return closedir((DIR *)handle) == 0;
}
