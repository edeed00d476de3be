/*
 * Stand-in for nmon.dll, the Windows-only native helper that NMonDll.cs calls.
 * It reads this machine's IPv4 socket tables under /proc and finds each socket's
 * owner through /proc/<pid>/fd. The licence functions stand in for a copy-protection
 * layer and always refuse. Built into nmon.dll.so by stubs/nmon.targets.
 */
#include <ctype.h>
#include <dirent.h>
#include <limits.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/types.h>
#include <unistd.h>

typedef struct
{
    uint32_t dwType;        /* 0 - TCP, 1 - UDP */
    uint32_t dwLocalIP;
    uint16_t wLocalPort;
    uint16_t wPID;
} NM_SOCKET;

typedef struct
{
    NM_SOCKET socket;
    unsigned long inode;
} ROW;

static ROW *m_rows = NULL;
static int m_nRows = 0;

/* Appends every row of one /proc/net table; -1 when it can't be opened. */
static int ReadTable(const char *path, uint32_t type, ROW **rows, int *count, int *size)
{
    char line[512];
    FILE *f = fopen(path, "r");
    if (f == NULL)
    {
        return -1;
    }
    fgets(line, sizeof(line), f); /* header */
    while (fgets(line, sizeof(line), f) != NULL)
    {
        unsigned int ip, port;
        unsigned long inode;
        if (sscanf(line, " %*d: %x:%x %*x:%*x %*x %*x:%*x %*x:%*x %*x %*u %*d %lu", &ip, &port, &inode) != 3)
        {
            continue;
        }
        if (*count == *size)
        {
            *size = (*size == 0) ? 64 : *size * 2;
            *rows = realloc(*rows, *size * sizeof(ROW));
        }
        ROW *r = &(*rows)[(*count)++];
        r->socket.dwType = type;
        r->socket.dwLocalIP = ip;
        r->socket.wLocalPort = (uint16_t)port;
        r->socket.wPID = 0;
        r->inode = inode;
    }
    fclose(f);
    return 0;
}

/* Gives each row the PID whose fd links to "socket:[inode]"; rows left unfound keep 0. */
static void FindOwners(ROW *rows, int count)
{
    DIR *proc = opendir("/proc");
    struct dirent *p;
    if (proc == NULL)
    {
        return;
    }
    while ((p = readdir(proc)) != NULL)
    {
        char path[300], link[64];
        if (!isdigit((unsigned char)p->d_name[0]))
        {
            continue;
        }
        snprintf(path, sizeof(path), "/proc/%s/fd", p->d_name);
        DIR *fds = opendir(path);
        struct dirent *fd;
        if (fds == NULL)
        {
            continue;
        }
        while ((fd = readdir(fds)) != NULL)
        {
            unsigned long inode;
            snprintf(path, sizeof(path), "/proc/%s/fd/%s", p->d_name, fd->d_name);
            ssize_t n = readlink(path, link, sizeof(link) - 1);
            if (n <= 0)
            {
                continue;
            }
            link[n] = '\0';
            if (sscanf(link, "socket:[%lu]", &inode) != 1 || inode == 0)
            {
                continue;
            }
            for (int i = 0; i < count; i++)
            {
                if (rows[i].inode == inode && rows[i].socket.wPID == 0)
                {
                    rows[i].socket.wPID = (uint16_t)atoi(p->d_name);
                }
            }
        }
        closedir(fds);
    }
    closedir(proc);
}

uint32_t GetSocketsSnapshot(int *nSockets)
{
    ROW *rows = NULL;
    int count = 0, size = 0;
    if (ReadTable("/proc/net/tcp", 0, &rows, &count, &size) != 0 ||
        ReadTable("/proc/net/udp", 1, &rows, &count, &size) != 0)
    {
        free(rows);
        *nSockets = 0;
        return 1;
    }
    FindOwners(rows, count);
    free(m_rows);
    m_rows = rows;
    m_nRows = count;
    *nSockets = count;
    return 0;
}

void GetSocket(int nSocket, NM_SOCKET *pSocket)
{
    if (nSocket >= 0 && nSocket < m_nRows)
    {
        *pSocket = m_rows[nSocket].socket;
    }
}

int GetWorkingType(void)
{
    return (access("/proc/net/tcp", R_OK) == 0 && access("/proc/net/udp", R_OK) == 0) ? 0 : 4;
}

int KillProcess(uint32_t nPid)
{
    if (nPid == 0 || nPid > INT_MAX)
    {
        return 0;
    }
    return kill((pid_t)nPid, SIGKILL) == 0;
}

int InstallArmadilloCode(const char *nName, const char *nKey)
{
    (void)nName;
    (void)nKey;
    return 0;
}

int IsProgramProtected(void)
{
    return 1;
}

int IsTrialTime(void)
{
    return 0;
}

char *GetNumberOfDaysLeft(void)
{
    return strdup("0");
}

char *GetUsername(void)
{
    return strdup("");
}
