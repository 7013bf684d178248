/* Shared by the stand-ins for wtsapi32.dll and netapi32.dll: a tab-separated table file,
   one record a line, read and rewritten whole; UTF-8 in the file, UTF-16 across the API. */
#ifndef STUB_TABLE_H
#define STUB_TABLE_H

#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_FIELDS 8

typedef struct {
    char *line;                 /* the line as read, without its newline */
    char *field[MAX_FIELDS];    /* pointers into a copy of the line split at tabs */
    int count;
    char *buffer;
} record;

/* The table's path: the environment variable, or the default name in the current folder. */
static inline const char *table_path(const char *variable, const char *fallback)
{
    const char *path = getenv(variable);
    return path && *path ? path : fallback;
}

/* Reads every non-empty line; a missing file is an empty table. */
static inline int table_read(const char *path, record **records)
{
    FILE *f = fopen(path, "r");
    int n = 0, capacity = 0;
    char *line = NULL;
    size_t size = 0;
    ssize_t length;
    *records = NULL;
    if (!f) return 0;
    while ((length = getline(&line, &size, f)) >= 0) {
        while (length > 0 && (line[length - 1] == '\n' || line[length - 1] == '\r')) line[--length] = 0;
        if (length == 0) continue;
        if (n == capacity) {
            capacity = capacity ? capacity * 2 : 16;
            *records = realloc(*records, capacity * sizeof(record));
        }
        record *r = &(*records)[n++];
        r->line = strdup(line);
        r->buffer = strdup(line);
        r->count = 0;
        for (char *p = r->buffer; p && r->count < MAX_FIELDS; ) {
            r->field[r->count++] = p;
            p = strchr(p, '\t');
            if (p) *p++ = 0;
        }
    }
    free(line);
    fclose(f);
    return n;
}

/* Writes the table back without the record at index skip. */
static inline int table_write_without(const char *path, record *records, int n, int skip)
{
    FILE *f = fopen(path, "w");
    if (!f) return 0;
    for (int i = 0; i < n; i++)
        if (i != skip) fprintf(f, "%s\n", records[i].line);
    return fclose(f) == 0;
}

static inline void table_free(record *records, int n)
{
    for (int i = 0; i < n; i++) {
        free(records[i].line);
        free(records[i].buffer);
    }
    free(records);
}

static inline const char *table_field(const record *r, int i)
{
    return i < r->count ? r->field[i] : "";
}

/* Number of UTF-16 units (with the terminating zero) that the UTF-8 text needs. */
static inline size_t utf16_units(const char *s)
{
    size_t n = 1;
    for (const unsigned char *p = (const unsigned char *)s; *p; p++)
        if ((*p & 0xC0) != 0x80) n += (*p >= 0xF0) ? 2 : 1;
    return n;
}

/* Converts UTF-8 to zero-terminated UTF-16 at out; returns the position after the zero. */
static inline uint16_t *utf8_to_utf16(const char *s, uint16_t *out)
{
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        for (; extra > 0 && (*p & 0xC0) == 0x80; extra--) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            *out++ = (uint16_t)(0xD800 | (c >> 10));
            *out++ = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            *out++ = (uint16_t)c;
        }
    }
    *out++ = 0;
    return out;
}

/* Converts zero-terminated UTF-16 to a newly allocated UTF-8 string. */
static inline char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 4 + 1), *q = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *q++ = (char)c;
        else if (c < 0x800) { *q++ = (char)(0xC0 | (c >> 6)); *q++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *q++ = (char)(0xE0 | (c >> 12)); *q++ = (char)(0x80 | ((c >> 6) & 0x3F)); *q++ = (char)(0x80 | (c & 0x3F)); }
        else { *q++ = (char)(0xF0 | (c >> 18)); *q++ = (char)(0x80 | ((c >> 12) & 0x3F)); *q++ = (char)(0x80 | ((c >> 6) & 0x3F)); *q++ = (char)(0x80 | (c & 0x3F)); }
    }
    *q = 0;
    return out;
}

#endif
