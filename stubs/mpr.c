/* Stand-in for Windows' mpr.dll (the network-drive redirector) on Linux: it keeps the process's
 * table of local names and the shares they stand for, and mounts nothing. Built as libmpr.so by
 * the Makefile beside it. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_NOT_CONNECTED 0x8CA
#define MAX_CONNECTIONS 26

typedef struct {
    unsigned int dwScope, dwType, dwDisplayType, dwUsage;
    char *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCE;

static struct { char local[8]; char *remote; } table[MAX_CONNECTIONS];

/* The entry of local, or a free entry when local is NULL; -1 when there is none. */
static int slot(const char *local)
{
    int i;
    for (i = 0; i < MAX_CONNECTIONS; i++) {
        if (local == NULL ? table[i].remote == NULL
                          : table[i].remote != NULL && strcasecmp(table[i].local, local) == 0) return i;
    }
    return -1;
}

unsigned int WNetAddConnection2(NETRESOURCE *nr, const char *password, const char *user, unsigned int flags)
{
    int i;
    if (slot(nr->lpLocalName) >= 0) return ERROR_ALREADY_ASSIGNED;
    if ((i = slot(NULL)) < 0) return ERROR_NOT_ENOUGH_MEMORY;
    snprintf(table[i].local, sizeof table[i].local, "%s", nr->lpLocalName);
    table[i].remote = strdup(nr->lpRemoteName);
    return 0;
}

unsigned int WNetGetConnection(const char *local, char *remote, unsigned int *size)
{
    int i = slot(local);
    if (i < 0) return ERROR_NOT_CONNECTED;
    snprintf(remote, *size, "%s", table[i].remote);
    return 0;
}

unsigned int WNetCancelConnection2(const char *name, unsigned int flags, int force)
{
    int i = slot(name);
    if (i < 0) return ERROR_NOT_CONNECTED;
    free(table[i].remote);
    table[i].remote = NULL;
    return 0;
}
