/*
 * STAND-IN: the Realtek RealWoW driver library (RealWoW.dll on Windows) that DalraLix's RealWoWAPI
 * imports; the driver loads keep-alive and wake patterns into the network card, a device this
 * machine does not have. Built as libRealWoW.so, it exports the functions RealWoWAPI declares,
 * returns success and keeps what it was loaded with (server and PC endpoints, keep-alive mode,
 * interval and packet, ACK pattern, wake pattern, DHCP timeout, enabled or not) in the state file
 * that the environment variable NWCHECK_REALWOW names (stubs/netenv.sh: out/stubs/realwow.state),
 * so that separate runs see each other's changes. Each call reads the file, changes it and writes
 * it back. Packets and patterns are written as hex.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <arpa/inet.h>

enum { RealWoW_NO_ERROR = 0, RealWoW_FAIL = 1 };

typedef struct { int16_t family; uint16_t port; uint32_t addr; uint8_t zero[8]; } SOCKADDR_IN;
typedef struct { uint8_t ackLostCnt; uint16_t patterntSize; uint8_t pattern[64]; } RealWoWAckPktInfo;
typedef struct { uint16_t patterntSize; uint8_t pattern[64]; } RealWoWWPInfo;

typedef struct {
    char key[32];
    char value[600];
} Entry;

static const char *keys[] = { "initialized", "enabled", "debug_log", "server", "pc", "alive_mode", "keepalive_interval",
                              "keepalive_packet", "ack_lost_count", "ack_pattern", "wake_pattern", "dhcp_timeout" };
#define NKEYS (sizeof(keys) / sizeof(keys[0]))
static Entry state[NKEYS];

static const char *path(void)
{
    const char *p = getenv("NWCHECK_REALWOW");
    return p ? p : "realwow.state";
}

static void load(void)
{
    char line[700];
    FILE *f;
    for (size_t i = 0; i < NKEYS; i++) {
        strcpy(state[i].key, keys[i]);
        state[i].value[0] = '\0';
    }
    if ((f = fopen(path(), "r")) == NULL) return;
    while (fgets(line, sizeof line, f)) {
        char *sp = strchr(line, ' ');
        if (!sp) continue;
        *sp = '\0';
        sp[1 + strcspn(sp + 1, "\n")] = '\0';
        for (size_t i = 0; i < NKEYS; i++)
            if (strcmp(line, keys[i]) == 0) snprintf(state[i].value, sizeof state[i].value, "%s", sp + 1);
    }
    fclose(f);
}

static int save(void)
{
    FILE *f = fopen(path(), "w");
    if (f == NULL) return RealWoW_FAIL;
    for (size_t i = 0; i < NKEYS; i++) fprintf(f, "%s %s\n", state[i].key, state[i].value);
    fclose(f);
    return RealWoW_NO_ERROR;
}

static char *value(const char *key)
{
    for (size_t i = 0; i < NKEYS; i++)
        if (strcmp(state[i].key, key) == 0) return state[i].value;
    return NULL;
}

static void set_endpoint(const char *key, const SOCKADDR_IN *sa)
{
    struct in_addr a;
    a.s_addr = sa->addr;
    snprintf(value(key), sizeof state[0].value, "%s:%u", inet_ntoa(a), ntohs(sa->port));
}

static void set_hex(const char *key, const uint8_t *data, size_t size)
{
    char *v = value(key);
    v[0] = '\0';
    for (size_t i = 0; i < size && i * 2 + 2 < sizeof state[0].value; i++) sprintf(v + i * 2, "%02X", data[i]);
}

int RealWoWInit(void)
{
    load();
    strcpy(value("initialized"), "1");
    return save();
}

int DisableRealWoWDbgLog(void)
{
    load();
    strcpy(value("debug_log"), "0");
    return save();
}

int RealWoWKAP(const SOCKADDR_IN *server, const SOCKADDR_IN *pc, uint8_t alive_mode, uint8_t interval,
               const uint8_t *kap, uint32_t size)
{
    load();
    if (strcmp(value("initialized"), "1") != 0) return RealWoW_FAIL;
    set_endpoint("server", server);
    set_endpoint("pc", pc);
    sprintf(value("alive_mode"), "%u", alive_mode);
    sprintf(value("keepalive_interval"), "%u", interval);
    set_hex("keepalive_packet", kap, size);
    strcpy(value("enabled"), "1");
    return save();
}

int RealWoWAckPkt(const RealWoWAckPktInfo *info)
{
    load();
    if (info->patterntSize > sizeof info->pattern) return RealWoW_FAIL;
    sprintf(value("ack_lost_count"), "%u", info->ackLostCnt);
    set_hex("ack_pattern", info->pattern, info->patterntSize);
    return save();
}

int RealWoWWP(const RealWoWWPInfo *info)
{
    load();
    if (info->patterntSize > sizeof info->pattern) return RealWoW_FAIL;
    set_hex("wake_pattern", info->pattern, info->patterntSize);
    return save();
}

int RealWoWSetDHCPTimeout(uint32_t seconds)
{
    load();
    sprintf(value("dhcp_timeout"), "%u", seconds);
    return save();
}

int DisableRealWoW(void)
{
    load();
    strcpy(value("enabled"), "0");
    return save();
}
