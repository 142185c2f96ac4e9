/*
 * Stand-in for EDUpgrade.DLL, the native firmware upgrade library cytaVel's EDUpgradeUtil drives
 * (see shared stand-ins.md, "Native stand-ins"). A device in upgrade mode broadcasts BOOTP
 * requests; StartBOOTPUpdate answers the one whose chaddr is the given MAC (yiaddr the remote
 * address, siaddr the local one, file the firmware file's name), then serves that file by TFTP
 * (RFC 1350, octet mode, 512-byte blocks) from the local address, port 69, reporting progress
 * through the callback. Reached through the dllmap in cytaVel.dll.config.
 *
 * C# imports (EDUpgradeUtil.cs; CharSet.Auto, StdCall, which is the plain C convention on x86-64):
 *   uint StartBOOTPUpdate(byte[] pucMACAddr, uint ulLocalAddr, uint ulRemoteAddr,
 *                         [LPWStr] string pcFileName, UpdateCallBackDelegate UpdateCallback);
 *   void AbortBOOTPUpdate();
 *   uint CheckIfCorrectFirmwareFile([LPWStr] string pcFileName, [LPWStr] string pcModel);
 *   delegate void UpdateCallBackDelegate([LPWStr] string Info, uint ulPercent);
 * The addresses are numbers as EDDeviceUtil.ConvertIPAddressStringToLong packs them
 * (10.77.0.11 = 0x0A4D000B); strings are UTF-16. The file name is a Windows path; backslashes
 * are read as slashes.
 *
 * StartBOOTPUpdate returns 0 done, 1 file error, 2 BOOTP error (no socket on 67, the local
 * address on no interface), 3 TFTP error (no read request, no acknowledgement), 6 aborted
 * (AbortBOOTPUpdate) or no BOOTP request from the device in time: EDUPGRADE_BOOTP_TIMEOUT
 * seconds in the environment, default 60. Binding ports 67 and 69 needs root.
 */
#define _DEFAULT_SOURCE
#include <arpa/inet.h>
#include <ctype.h>
#include <errno.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/select.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef void (*UpdateCallback)(const uint16_t *Info, uint32_t ulPercent);

#define BOOTP_SIZE 300
#define TFTP_BLOCK 512
#define TFTP_TRIES 5

static volatile int g_Abort;

/* UTF-16 (as the marshaller passes LPWStr) to UTF-8; NULL gives "". */
static void from_wide(const uint16_t *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w != NULL && *w != 0; w++) {
        uint16_t c = *w;
        if (c < 0x80 && n + 1 < size) {
            out[n++] = (char)c;
        } else if (c < 0x800 && n + 2 < size) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c >= 0x800 && n + 3 < size) {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

static void report(UpdateCallback cb, uint32_t percent, const char *fmt, const char *arg)
{
    char text[256];
    uint16_t wide[256];
    size_t i;

    if (cb == NULL)
        return;
    snprintf(text, sizeof text, fmt, arg);
    for (i = 0; text[i] != 0 && i < 255; i++)
        wide[i] = (unsigned char)text[i];
    wide[i] = 0;
    cb(wide, percent);
}

static const char *base_name(const char *path)
{
    const char *p = strrchr(path, '/');
    return p ? p + 1 : path;
}

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* Waits up to ms for a datagram on s; 0 on timeout or abort. */
static int wait_readable(int s, int ms)
{
    fd_set fds;
    struct timeval tv;

    FD_ZERO(&fds);
    FD_SET(s, &fds);
    tv.tv_sec = ms / 1000;
    tv.tv_usec = (ms % 1000) * 1000;
    return select(s + 1, &fds, NULL, NULL, &tv) > 0 && !g_Abort;
}

static int udp_socket(uint32_t addr, uint16_t port)
{
    int one = 1;
    struct sockaddr_in sin;
    int s = socket(AF_INET, SOCK_DGRAM, 0);

    if (s < 0)
        return -1;
    setsockopt(s, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    setsockopt(s, SOL_SOCKET, SO_BROADCAST, &one, sizeof one);
    memset(&sin, 0, sizeof sin);
    sin.sin_family = AF_INET;
    sin.sin_addr.s_addr = addr;
    sin.sin_port = htons(port);
    if (bind(s, (struct sockaddr *)&sin, sizeof sin) != 0) {
        close(s);
        return -1;
    }
    return s;
}

/* The broadcast address of the network of local (network order); 0 when no interface but
 * loopback has it. */
static uint32_t broadcast_of(uint32_t local)
{
    struct ifaddrs *list, *ifa;
    uint32_t result = 0;

    if (getifaddrs(&list) != 0)
        return 0;
    for (ifa = list; ifa != NULL; ifa = ifa->ifa_next) {
        if (ifa->ifa_addr == NULL || ifa->ifa_addr->sa_family != AF_INET || ifa->ifa_netmask == NULL)
            continue;
        if (((struct sockaddr_in *)ifa->ifa_addr)->sin_addr.s_addr == local && !(ifa->ifa_flags & IFF_LOOPBACK)) {
            result = local | ~((struct sockaddr_in *)ifa->ifa_netmask)->sin_addr.s_addr;
            break;
        }
    }
    freeifaddrs(list);
    return result;
}

/* A BOOTREQUEST (not DHCP: no option 53 after the magic cookie) from the MAC. */
static int is_request_from(const uint8_t *p, ssize_t len, const uint8_t *mac)
{
    return len >= BOOTP_SIZE && p[0] == 1 && p[1] == 1 && p[2] == 6 && memcmp(p + 28, mac, 6) == 0
        && p[236 + 4] != 53;
}

static void send_reply(int s, const uint8_t *request, uint32_t local, uint32_t remote, uint32_t bcast, const char *file)
{
    uint8_t reply[BOOTP_SIZE];
    struct sockaddr_in to;
    static const uint8_t cookie[4] = { 99, 130, 83, 99 };

    memcpy(reply, request, BOOTP_SIZE);
    reply[0] = 2;
    memcpy(reply + 16, &remote, 4);   /* yiaddr */
    memcpy(reply + 20, &local, 4);    /* siaddr */
    memset(reply + 44, 0, 64 + 128 + 64);
    memcpy(reply + 108, file, strlen(file) < 127 ? strlen(file) : 127);
    memcpy(reply + 236, cookie, 4);
    reply[240] = 255;
    /* The device has no address yet: the reply is broadcast on the local address's network. */
    memset(&to, 0, sizeof to);
    to.sin_family = AF_INET;
    to.sin_addr.s_addr = bcast;
    to.sin_port = htons(68);
    sendto(s, reply, sizeof reply, 0, (struct sockaddr *)&to, sizeof to);
}

static void tftp_error(int s, const struct sockaddr_in *to, int code, const char *msg)
{
    uint8_t pkt[128];
    size_t n = strlen(msg) + 1;

    pkt[0] = 0; pkt[1] = 5; pkt[2] = 0; pkt[3] = (uint8_t)code;
    memcpy(pkt + 4, msg, n);
    sendto(s, pkt, 4 + n, 0, (const struct sockaddr *)to, sizeof *to);
}

/* Sends the file to client from a new port (the transfer ID); 0, 3 or 6. */
static uint32_t tftp_send(uint32_t local, const struct sockaddr_in *client, const uint8_t *data, size_t size, UpdateCallback cb, const char *name)
{
    int s = udp_socket(local, 0);
    size_t blocks = size / TFTP_BLOCK + 1, block;
    uint8_t pkt[4 + TFTP_BLOCK], ack[516];
    uint32_t result = 0;

    if (s < 0)
        return 3;
    for (block = 1; block <= blocks && result == 0; block++) {
        size_t off = (block - 1) * TFTP_BLOCK;
        size_t n = size - off < TFTP_BLOCK ? size - off : TFTP_BLOCK;
        int tries, acked = 0;

        pkt[0] = 0; pkt[1] = 3; pkt[2] = (uint8_t)(block >> 8); pkt[3] = (uint8_t)block;
        memcpy(pkt + 4, data + off, n);
        for (tries = 0; tries < TFTP_TRIES && !acked && !g_Abort; tries++) {
            double end = now() + 1.0;
            sendto(s, pkt, 4 + n, 0, (const struct sockaddr *)client, sizeof *client);
            while (!acked && now() < end && wait_readable(s, (int)((end - now()) * 1000) + 1)) {
                struct sockaddr_in from;
                socklen_t fl = sizeof from;
                ssize_t len = recvfrom(s, ack, sizeof ack, 0, (struct sockaddr *)&from, &fl);
                if (len >= 4 && from.sin_addr.s_addr == client->sin_addr.s_addr && from.sin_port == client->sin_port
                    && ack[1] == 4 && ((ack[2] << 8) | ack[3]) == (block & 0xFFFF))
                    acked = 1;
                else if (len >= 4 && ack[1] == 5)
                    tries = TFTP_TRIES;
            }
        }
        if (g_Abort)
            result = 6;
        else if (!acked)
            result = 3;
        else if (block * 100 / blocks != (block - 1) * 100 / blocks)
            report(cb, (uint32_t)(block * 100 / blocks), "Sending %s", name);
    }
    close(s);
    return result;
}

EXPORT void AbortBOOTPUpdate(void)
{
    g_Abort = 1;
}

EXPORT uint32_t StartBOOTPUpdate(const uint8_t *pucMACAddr, uint32_t ulLocalAddr, uint32_t ulRemoteAddr,
                                 const uint16_t *pcFileName, UpdateCallback UpdateCallback)
{
    char path[1024], *p;
    const char *name, *env = getenv("EDUPGRADE_BOOTP_TIMEOUT");
    uint32_t local = htonl(ulLocalAddr), remote = htonl(ulRemoteAddr), bcast, result = 6;
    uint8_t *data = NULL, buf[1024];
    size_t size = 0;
    FILE *f;
    int bootp = -1, tftp = -1, replied = 0;
    double deadline = now() + (env != NULL && atoi(env) > 0 ? atoi(env) : 60), rrq_deadline = 0;

    g_Abort = 0;
    from_wide(pcFileName, path, sizeof path);
    for (p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    name = base_name(path);

    f = fopen(path, "rb");
    if (f == NULL)
        return 1;
    while (1) {
        size_t n;
        uint8_t *grown = realloc(data, size + 65536);
        if (grown == NULL)
            break;
        data = grown;
        n = fread(data + size, 1, 65536, f);
        size += n;
        if (n < 65536)
            break;
    }
    fclose(f);
    if (data == NULL || size == 0) {
        free(data);
        return 1;
    }

    bcast = broadcast_of(local);
    bootp = udp_socket(INADDR_ANY, 67);
    tftp = udp_socket(local, 69);
    if (bcast == 0 || bootp < 0 || tftp < 0) {
        result = bcast == 0 || bootp < 0 ? 2 : 3;
        goto done;
    }

    report(UpdateCallback, 0, "Waiting for the device's BOOTP request", NULL);
    while (!g_Abort) {
        fd_set fds;
        struct timeval tv = { 0, 200000 };
        struct sockaddr_in from;
        socklen_t fl = sizeof from;
        ssize_t len;

        if (!replied && now() > deadline)
            break;
        if (replied && now() > rrq_deadline) {
            result = 3;
            break;
        }
        FD_ZERO(&fds);
        FD_SET(bootp, &fds);
        FD_SET(tftp, &fds);
        if (select((bootp > tftp ? bootp : tftp) + 1, &fds, NULL, NULL, &tv) <= 0)
            continue;
        if (FD_ISSET(bootp, &fds)) {
            len = recvfrom(bootp, buf, sizeof buf, 0, (struct sockaddr *)&from, &fl);
            if (is_request_from(buf, len, pucMACAddr)) {
                /* Answered again when the device asks again (it missed the reply). */
                send_reply(bootp, buf, local, remote, bcast, name);
                if (!replied)
                    report(UpdateCallback, 0, "BOOTP reply sent, waiting for the TFTP request of %s", name);
                replied = 1;
                rrq_deadline = now() + 10;
            }
        }
        if (FD_ISSET(tftp, &fds)) {
            fl = sizeof from;
            len = recvfrom(tftp, buf, sizeof buf - 1, 0, (struct sockaddr *)&from, &fl);
            if (len < 4 || buf[0] != 0 || buf[1] != 1)
                continue;
            buf[len] = 0;
            if (strcasecmp(base_name((char *)buf + 2), name) != 0) {
                tftp_error(tftp, &from, 1, "File not found");
                continue;
            }
            result = tftp_send(local, &from, data, size, UpdateCallback, name);
            if (result == 0)
                report(UpdateCallback, 100, "Firmware %s sent", name);
            goto done;
        }
    }
    if (g_Abort)
        result = 6;

done:
    if (bootp >= 0)
        close(bootp);
    if (tftp >= 0)
        close(tftp);
    free(data);
    return result;
}

/* "ED-204S": product, code and type; types T and R3 are T firmware, any other (S, R2, none) S. */
static int split_model(const char *s, char *product, size_t psize, long *code, char *type)
{
    size_t n = 0;
    char *end;

    while (isalpha((unsigned char)s[n]) && n + 1 < psize) {
        product[n] = s[n];
        n++;
    }
    product[n] = 0;
    if (n == 0 || s[n] != '-' || !isdigit((unsigned char)s[n + 1]))
        return 0;
    *code = strtol(s + n + 1, &end, 10);
    *type = (strcasecmp(end, "T") == 0 || strcasecmp(end, "R3") == 0) ? 'T' : 'S';
    return 1;
}

/* Finds <letters>-<digits>-FW<digits>.<digits><letters> anywhere in the name (the pattern of
 * EDDeviceUtil.GetFirmwareFileFromFW) and gives "<letters>-<digits><type letters>". */
static int firmware_model_of(const char *name, char *out, size_t size)
{
    size_t i, len = strlen(name);

    for (i = 0; i < len; i++) {
        size_t a = i, b, c, d, e;
        while (isalpha((unsigned char)name[a])) a++;
        if (a == i || name[a] != '-') continue;
        b = a + 1;
        while (isdigit((unsigned char)name[b])) b++;
        if (b == a + 1 || strncmp(name + b, "-FW", 3) != 0) continue;
        c = b + 3;
        while (isdigit((unsigned char)name[c])) c++;
        if (c == b + 3 || name[c] != '.') continue;
        d = c + 1;
        while (isdigit((unsigned char)name[d])) d++;
        if (d == c + 1) continue;
        e = d;
        while (isalpha((unsigned char)name[e])) e++;
        if (b - i + (e - d) + 1 > size) return 0;
        memcpy(out, name + i, b - i);
        memcpy(out + (b - i), name + d, e - d);
        out[b - i + (e - d)] = 0;
        return 1;
    }
    return 0;
}

EXPORT uint32_t CheckIfCorrectFirmwareFile(const uint16_t *pcFileName, const uint16_t *pcModel)
{
    char path[1024], model[128], fileModel[160], *p;
    char product[64], fileProduct[64], type, fileType;
    long code, fileCode;

    from_wide(pcFileName, path, sizeof path);
    from_wide(pcModel, model, sizeof model);
    for (p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    if (!firmware_model_of(base_name(path), fileModel, sizeof fileModel))
        return 0;
    if (!split_model(model, product, sizeof product, &code, &type)
        || !split_model(fileModel, fileProduct, sizeof fileProduct, &fileCode, &fileType))
        return 0;
    return strcasecmp(product, fileProduct) == 0 && code == fileCode && type == fileType;
}
