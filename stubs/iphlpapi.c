/* Stand-in for Windows' IP helper iphlpapi.dll, for AURA Print's tests under Mono only.
 * GetIpNetTable answers this machine's neighbour table, read from /proc/net/arp, as a
 * MIB_IPNETTABLE: the entry count, then one MIB_IPNETROW an entry. It sends nothing. */
#include <arpa/inet.h>
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define MAX_ROWS 1024
#define ATF_COM 0x2
#define ATF_PERM 0x4

typedef struct
{
    uint32_t dwIndex;
    uint32_t dwPhysAddrLen;
    unsigned char bPhysAddr[8];
    uint32_t dwAddr;
    uint32_t dwType;
} MIB_IPNETROW;

int32_t GetIpNetTable(unsigned char *table, uint32_t *size, int32_t order)
{
    static MIB_IPNETROW rows[MAX_ROWS];
    uint32_t n = 0, need;
    char line[256], ip[64], hw[64], dev[64];
    unsigned type, flags, m[6];
    FILE *fp = fopen("/proc/net/arp", "r");
    (void)order;
    if (fp)
    {
        if (fgets(line, sizeof line, fp))
        {
            while (n < MAX_ROWS && fgets(line, sizeof line, fp))
            {
                if (sscanf(line, "%63s 0x%x 0x%x %63s %*s %63s", ip, &type, &flags, hw, dev) != 5) continue;
                memset(&rows[n], 0, sizeof rows[n]);
                if (inet_pton(AF_INET, ip, &rows[n].dwAddr) != 1) continue;
                rows[n].dwIndex = if_nametoindex(dev);
                if (sscanf(hw, "%x:%x:%x:%x:%x:%x", &m[0], &m[1], &m[2], &m[3], &m[4], &m[5]) == 6)
                {
                    rows[n].dwPhysAddrLen = 6;
                    for (int k = 0; k < 6; k++) rows[n].bPhysAddr[k] = (unsigned char)m[k];
                }
                rows[n].dwType = (flags & ATF_PERM) ? 4 : (flags & ATF_COM) ? 3 : 2; /* static, dynamic, invalid */
                n++;
            }
        }
        fclose(fp);
    }
    need = (uint32_t)(sizeof(uint32_t) + n * sizeof(MIB_IPNETROW));
    if (!table || *size < need)
    {
        *size = need;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    memcpy(table, &n, sizeof n);
    memcpy(table + sizeof n, rows, n * sizeof(MIB_IPNETROW));
    *size = need;
    return 0;
}
