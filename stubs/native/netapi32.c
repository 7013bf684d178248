/* Stand-in for netapi32.dll (the Windows Server service's table of files opened over the network),
   built as libnetapi32.so for Mono. The table is a text file named by NETAPI32_OPEN_FILES
   (default open_files.tsv in the current folder), one open a line: id<TAB>user<TAB>path.
   Only the functions that OpenFiles.cs calls. */
#include <errno.h>
#include "table.h"

#define NERR_FileIdNotFound 2314

typedef struct {
    uint32_t fi3_id;
    uint32_t fi3_permissions;
    uint32_t fi3_num_locks;
    uint16_t *fi3_pathname;
    uint16_t *fi3_username;
} FILE_INFO_3;

static const char *open_files_path(void)
{
    return table_path("NETAPI32_OPEN_FILES", "open_files.tsv");
}

/* Returns every open as FILE_INFO_3 in one buffer, the path in the server's Windows form. */
int NetFileEnum(const uint16_t *servername, const uint16_t *basepath, const uint16_t *username,
                int level, void **bufptr, int prefmaxlen,
                int *entriesread, int *totalentries, int *resume)
{
    record *records;
    int n = table_read(open_files_path(), &records);
    size_t size = n * sizeof(FILE_INFO_3);
    for (int i = 0; i < n; i++)
        size += (utf16_units(table_field(&records[i], 2)) + utf16_units(table_field(&records[i], 1))) * sizeof(uint16_t);

    FILE_INFO_3 *infos = malloc(size ? size : 1);
    uint16_t *strings = (uint16_t *)(infos + n);
    for (int i = 0; i < n; i++) {
        char *path = strdup(table_field(&records[i], 2));
        for (char *p = path; *p; p++)
            if (*p == '/') *p = '\\';
        infos[i].fi3_id = (uint32_t)strtoul(table_field(&records[i], 0), NULL, 10);
        infos[i].fi3_permissions = 1;
        infos[i].fi3_num_locks = 0;
        infos[i].fi3_pathname = strings;
        strings = utf8_to_utf16(path, strings);
        infos[i].fi3_username = strings;
        strings = utf8_to_utf16(table_field(&records[i], 1), strings);
        free(path);
    }
    table_free(records, n);

    *bufptr = infos;
    *entriesread = n;
    *totalentries = n;
    *resume = 0;
    return 0;
}

/* Removes the open with this id from the table. */
int NetFileClose(const uint16_t *servername, int fileid)
{
    record *records;
    const char *path = open_files_path();
    int n = table_read(path, &records), rc = NERR_FileIdNotFound;
    for (int i = 0; i < n; i++) {
        if (strtol(table_field(&records[i], 0), NULL, 10) == fileid) {
            rc = table_write_without(path, records, n, i) ? 0 : errno;
            break;
        }
    }
    table_free(records, n);
    return rc;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}
