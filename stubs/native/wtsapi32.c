/* Stand-in for wtsapi32.dll (a terminal-server farm's sessions), built as libwtsapi32.so for Mono.
   The farm is a text file named by WTSAPI32_SESSIONS (default rds_sessions.tsv in the current
   folder), one session a line: server<TAB>id<TAB>winstation<TAB>user<TAB>state, the state as
   WTS_CONNECTSTATE_CLASS. Server names compare case-insensitively; errors go out through errno,
   which Mono hands to Marshal.GetLastWin32Error. Only the functions that Rdp.cs calls. */
#include <errno.h>
#include <strings.h>
#include "table.h"

#define WTSUserName 5
#define ERROR_INVALID_PARAMETER 87
#define RPC_S_SERVER_UNAVAILABLE 1722
#define ERROR_CTX_WINSTATION_NOT_FOUND 7022

enum { SERVER, ID, WINSTATION, USER, STATE };

typedef struct {
    int32_t SessionId;
    uint16_t *pWinStationName;
    int32_t State;
} WTS_SESSION_INFOW;

typedef struct {
    uint16_t *pServerName;
} WTS_SERVER_INFOW;

static const char *sessions_path(void)
{
    return table_path("WTSAPI32_SESSIONS", "rds_sessions.tsv");
}

static int on_server(const record *r, const char *server)
{
    return strcasecmp(table_field(r, SERVER), server) == 0;
}

/* Index of the session on the server, or -1 with errno set: the server unknown or the id absent. */
static int find_session(record *records, int n, const char *server, int id)
{
    int known = 0;
    for (int i = 0; i < n; i++) {
        if (!on_server(&records[i], server)) continue;
        known = 1;
        if (atoi(table_field(&records[i], ID)) == id) return i;
    }
    errno = known ? ERROR_CTX_WINSTATION_NOT_FOUND : RPC_S_SERVER_UNAVAILABLE;
    return -1;
}

/* The handle is the server's name in UTF-8. */
void *WTSOpenServer(const uint16_t *pServerName)
{
    return utf16_to_utf8(pServerName);
}

void WTSCloseServer(void *hServer)
{
    free(hServer);
}

void WTSFreeMemory(void *pMemory)
{
    free(pMemory);
}

int WTSEnumerateSessionsW(void *hServer, int reserved, int version, void **ppSessionInfo, int *pCount)
{
    record *records;
    int n = table_read(sessions_path(), &records), count = 0;
    size_t size = 0;
    for (int i = 0; i < n; i++) {
        if (!on_server(&records[i], hServer)) continue;
        count++;
        size += sizeof(WTS_SESSION_INFOW) + utf16_units(table_field(&records[i], WINSTATION)) * sizeof(uint16_t);
    }
    if (count == 0) {
        table_free(records, n);
        errno = RPC_S_SERVER_UNAVAILABLE;
        return 0;
    }

    WTS_SESSION_INFOW *infos = malloc(size);
    uint16_t *strings = (uint16_t *)(infos + count);
    for (int i = 0, k = 0; i < n; i++) {
        if (!on_server(&records[i], hServer)) continue;
        infos[k].SessionId = atoi(table_field(&records[i], ID));
        infos[k].State = atoi(table_field(&records[i], STATE));
        infos[k].pWinStationName = strings;
        strings = utf8_to_utf16(table_field(&records[i], WINSTATION), strings);
        k++;
    }
    table_free(records, n);
    *ppSessionInfo = infos;
    *pCount = count;
    return 1;
}

int WTSQuerySessionInformationW(void *hServer, int sessionId, int infoClass, void **ppBuffer, int *pBytesReturned)
{
    if (infoClass != WTSUserName) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    record *records;
    int n = table_read(sessions_path(), &records);
    int i = find_session(records, n, hServer, sessionId);
    if (i >= 0) {
        const char *user = table_field(&records[i], USER);
        *pBytesReturned = (int)(utf16_units(user) * sizeof(uint16_t));
        *ppBuffer = malloc(*pBytesReturned);
        utf8_to_utf16(user, *ppBuffer);
    }
    table_free(records, n);
    return i >= 0;
}

int WTSLogoffSession(void *hServer, int sessionId, int bWait)
{
    record *records;
    const char *path = sessions_path();
    int n = table_read(path, &records);
    int i = find_session(records, n, hServer, sessionId);
    int ok = i >= 0 && table_write_without(path, records, n, i);
    table_free(records, n);
    return ok;
}

/* Lists each server that the table names, once. */
int WTSEnumerateServersW(const uint16_t *pDomainName, int reserved, int version, void **ppServerInfo, int *pCount)
{
    record *records;
    int n = table_read(sessions_path(), &records), count = 0;
    int *first = calloc(n ? n : 1, sizeof(int));
    size_t size = 0;
    for (int i = 0; i < n; i++) {
        int j = 0;
        while (j < i && !on_server(&records[j], table_field(&records[i], SERVER))) j++;
        if (j < i) continue;
        first[i] = 1;
        count++;
        size += sizeof(WTS_SERVER_INFOW) + utf16_units(table_field(&records[i], SERVER)) * sizeof(uint16_t);
    }

    WTS_SERVER_INFOW *infos = malloc(size ? size : 1);
    uint16_t *strings = (uint16_t *)(infos + count);
    for (int i = 0, k = 0; i < n; i++) {
        if (!first[i]) continue;
        infos[k++].pServerName = strings;
        strings = utf8_to_utf16(table_field(&records[i], SERVER), strings);
    }
    free(first);
    table_free(records, n);
    *ppServerInfo = infos;
    *pCount = count;
    return 1;
}
