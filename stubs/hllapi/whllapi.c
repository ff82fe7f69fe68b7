/*
 * Stand-in, not a real emulator: the emulator's HLLAPI DLL (whllapi.dll, entry point WinHLLAPI)
 * for the stand-in emulator (emulator.c). Every answer is computed from the session files that
 * the emulator keeps, with the standard HLLAPI function numbers, meanings and return codes.
 * PS positions are 1-based in the calls.
 */
#include <string.h>
#include <sys/stat.h>
#include "hllapi.h"

static int connected;                   /* short name, 0 when none */
static int twait = 1, ipause, eab, srchfrom;
static int notify;                      /* short name with host notification started */
static unsigned notify_from;            /* its host updates when last seen */
static unsigned char windows[256];      /* window services connected, by short name */

static const struct {
    const char *name;
    int *option;
    int value;
} options[] = {
    { "TWAIT", &twait, 1 }, { "LWAIT", &twait, 1 }, { "NWAIT", &twait, 0 },
    { "FPAUSE", &ipause, 0 }, { "IPAUSE", &ipause, 1 }, { "EAB", &eab, 1 }, { "NOEAB", &eab, 0 },
    { "SRCHALL", &srchfrom, 0 }, { "SRCHFROM", &srchfrom, 1 },
};

/* Attribute position of the field holding p; -1 when the PS is unformatted. */
static int field_of(const struct session *s, int p)
{
    for (int i = 0; i < PS; i++)
        if (s->attr[(p - i + PS) % PS])
            return (p - i + PS) % PS;
    return -1;
}

static int field_length(const struct session *s, int a)
{
    int n = 0;
    while (!s->attr[(a + 1 + n) % PS])
        n++;
    return n;
}

/* An attribute position, or a position in a protected field. */
static int protected_at(const struct session *s, int p)
{
    int a = field_of(s, p);
    return a >= 0 && (a == p || s->attr[a] & 0x20);
}

/* Attribute position of the field that code ("  ", "N", "P" then " ", "P", "U") names from p. */
static int find_field(const struct session *s, int p, const unsigned char *code)
{
    int a = field_of(s, p);
    int step = code[0] == 'N' ? 1 : PS - 1;
    if (a < 0 || code[0] == ' ')
        return a;
    for (int i = 1; i <= PS; i++) {
        int f = (a + i * step) % PS;
        if (s->attr[f] && (code[1] == ' ' || (code[1] == 'P') == !!(s->attr[f] & 0x20)))
            return f;
    }
    return -1;
}

static int send_keys(struct session *s, const unsigned char *k, int n)
{
    if (s->busy)
        return 4;
    for (int i = 0; i < n; i++) {
        int c = k[i];
        if (c == '@') {
            c = i + 1 < n ? k[++i] : 0;
            if (c == 'R') {
                s->locked = 0;
                continue;
            }
            if (s->locked)
                return 5;
            if (c == 'T') {
                s->cursor = (find_field(s, s->cursor, (const unsigned char *)"NU") + 1) % PS;
                continue;
            }
            if (c == 'E' || c == 'C' || (c >= '1' && c <= '9') || (c >= 'a' && c <= 'o')) {
                s->busy = 1;
                return 0;
            }
            if (c != '@')
                return 2;
        }
        if (s->locked)
            return 5;
        if (protected_at(s, s->cursor)) {
            s->locked = 1;
            return 5;
        }
        s->ps[s->cursor] = c;
        s->cursor = (s->cursor + 1) % PS;
    }
    return 0;
}

/* Copies n positions from p: the characters, or with EAB each with its field's attribute. */
static int copy_ps(const struct session *s, unsigned char *d, int p, int n)
{
    for (int i = 0; i < n; i++) {
        if (eab) {
            int a = field_of(s, p + i);
            d[2 * i] = s->ps[p + i];
            d[2 * i + 1] = a < 0 ? 0 : s->attr[a];
        } else {
            d[i] = s->ps[p + i];
        }
    }
    return s->busy ? 4 : s->locked ? 5 : 0;
}

/* Writes n bytes from p, room positions at most (6 when cut); 5 at a protected position. */
static int put(struct session *s, const unsigned char *t, int n, int p, int room)
{
    if (s->busy)
        return 4;
    if (s->locked)
        return 5;
    for (int i = 0; i < n; i++) {
        if (i == room)
            return 6;
        if (protected_at(s, (p + i) % PS))
            return 5;
        s->ps[(p + i) % PS] = t[i];
    }
    return 0;
}

/* Finds n bytes of t starting from position p up to end; the position found goes in length. */
static int search(const struct session *s, const unsigned char *t, int n, int p, int end, unsigned short *length)
{
    for (end = end < PS ? end : PS; p + n <= end; p++)
        if (!memcmp(s->ps + p, t, n)) {
            *length = p + 1;
            return 0;
        }
    return 24;
}

static int set_options(const unsigned char *d, unsigned short *length)
{
    char text[256], *option;
    int valid = 0, bad = 0;
    snprintf(text, sizeof text, "%.*s", *length, (const char *)d);
    for (option = strtok(text, ", "); option; option = strtok(NULL, ", ")) {
        size_t i = 0;
        while (i < sizeof options / sizeof *options && strcmp(options[i].name, option))
            i++;
        if (i == sizeof options / sizeof *options) {
            bad = 1;
            continue;
        }
        *options[i].option = options[i].value;
        valid++;
    }
    *length = valid;
    return bad ? 2 : 0;
}

static int query_sessions(unsigned char *d, unsigned short *length)
{
    struct session s;
    int count = 0, small = 0;
    for (int id = 'A'; id <= 'Z'; id++) {
        int fd = session_open(id, &s);
        if (fd < 0)
            continue;
        session_close(fd, NULL);
        if ((count + 1) * 12 <= *length) {
            unsigned char *e = d + count * 12;
            e[0] = id;
            memcpy(e + 1, s.name, 8);
            e[9] = 'H';
            e[10] = PS & 0xFF;
            e[11] = PS >> 8;
        } else {
            small = 1;
        }
        count++;
    }
    *length = count;
    return small ? 2 : 0;
}

/* Waits until no AID key waits for the host: 60 seconds at most under TWAIT, not at all under NWAIT. */
static int wait_host(void)
{
    struct session s;
    for (int i = 0;; i++) {
        int fd = connected ? session_open(connected, &s) : -1;
        if (fd < 0)
            return 1;
        session_close(fd, NULL);
        if (!s.busy)
            return s.locked ? 5 : 0;
        if (!twait || i == 1200)
            return 4;
        usleep(50000);
    }
}

/* Pauses half half-seconds; under IPAUSE ends with 26 at the first host update since notification started. */
static int pause_host(int half)
{
    struct session s;
    for (int i = 0; i < half * 10; i++) {
        int fd = ipause && notify ? session_open(notify, &s) : -1;
        if (fd >= 0) {
            session_close(fd, NULL);
            if (s.updates != notify_from) {
                notify_from = s.updates;
                return 26;
            }
        }
        usleep(50000);
    }
    return 0;
}

/* Send (90) or receive (91): "pcfile [X:]hostfile [options]", the host's files in $HLLAPI_DIR/host. */
static int transfer(const unsigned char *d, int n, int send)
{
    char command[512], pc[256], host[256], path[512], buffer[4096];
    size_t got;
    snprintf(command, sizeof command, "%.*s", n, (const char *)d);
    if (sscanf(command, "%255s %255s", pc, host) != 2)
        return 2;
    char *name = host[0] && host[1] == ':' ? host + 2 : host;
    if (!*name || strchr(name, '/'))
        return 2;
    snprintf(path, sizeof path, "%s/host", session_dir());
    mkdir(path, 0777);
    snprintf(path, sizeof path, "%s/host/%s", session_dir(), name);
    FILE *in = fopen(send ? pc : path, "rb");
    FILE *out = in ? fopen(send ? path : pc, "wb") : NULL;
    if (!out) {
        if (in)
            fclose(in);
        return 9;
    }
    while ((got = fread(buffer, 1, sizeof buffer, in)) > 0)
        fwrite(buffer, 1, got, out);
    fclose(in);
    return fclose(out) ? 9 : 3;
}

static void put_word(unsigned char *d, int value)
{
    d[0] = value & 0xFF;
    d[1] = (value >> 8) & 0xFF;
}

static int get_word(const unsigned char *d)
{
    return d[0] | d[1] << 8;
}

/* Window services 103, 104 and 106 on the window of session d[0]. */
static int window(int function, unsigned char *d, int n)
{
    struct session s;
    int fd = windows[d[0]] ? session_open(d[0], &s) : -1;
    int rc = 0;
    if (fd < 0)
        return 1;
    if (function == 103) {
        int edges[4] = { s.x, s.y + s.cy, s.x + s.cx, s.y };
        for (int i = 0; i < 4; i++) {
            put_word(d + 1 + 4 * i, edges[i]);
            put_word(d + 3 + 4 * i, edges[i] >> 16);
        }
    } else if (function == 104 && d[1] == 1) {
        int status = get_word(d + 2);
        if (status & 0x0001) {
            s.cx = get_word(d + 8);
            s.cy = get_word(d + 10);
        }
        if (status & 0x0002) {
            s.x = get_word(d + 4);
            s.y = get_word(d + 6);
        }
        if (status & 0x0004)
            s.z = get_word(d + 12) | get_word(d + 14) << 16;
        if (status & ~0x0007)
            s.state = status & ~0x0007;
    } else if (function == 104 && d[1] == 2) {
        int values[6] = { s.state, s.x, s.y, s.cx, s.cy, s.z };
        for (int i = 0; i < 6; i++)
            put_word(d + 2 + 2 * i, values[i]);
        put_word(d + 14, s.z >> 16);
    } else if (function == 106 && d[1] == 1) {
        snprintf(s.title, sizeof s.title, "%.*s", n - 2, (const char *)d + 2);
    } else if (function == 106 && d[1] == 2) {
        snprintf(s.title, sizeof s.title, "Session %c", d[0]);
    } else {
        rc = 2;
    }
    session_close(fd, &s);
    return rc;
}

/* The calls on the connected session's PS; p is the PS position, 0-based. */
static int ps_call(int function, struct session *s, unsigned char *d, unsigned short *length, int p)
{
    int a = field_of(s, p), n = *length;
    switch (function) {
    case 3:
        return send_keys(s, d, n);
    case 5:
        if (eab)
            n /= 2;
        return copy_ps(s, d, 0, n < PS ? n : PS);
    case 6:
        return search(s, d, n, srchfrom ? p : 0, PS, length);
    case 7:
        *length = s->cursor + 1;
        return 0;
    case 8:
        return p + n > PS ? 7 : copy_ps(s, d, p, n);
    case 14:
        if (a < 0)
            return 24;
        *length = s->attr[a];
        return 0;
    case 15:
        return put(s, d, n, p, PS - p);
    case 30:
        if (a < 0)
            return 24;
        return search(s, d, n, srchfrom ? p : a + 1, a + 1 + field_length(s, a), length);
    case 31:
    case 32:
        if (!strchr(" NP", d[0]) || !strchr(" PU", d[1]) || !d[0] || !d[1])
            return 2;
        a = find_field(s, p, d);
        if (a < 0)
            return 24;
        if (!field_length(s, a))
            return 28;
        *length = function == 31 ? (a + 1) % PS + 1 : field_length(s, a);
        return 0;
    case 33:
        return a < 0 ? 24 : put(s, d, n, a + 1, field_length(s, a));
    case 34:
        if (a < 0)
            return 24;
        for (int i = 0; i < n && i < field_length(s, a); i++)
            d[i] = s->ps[(a + 1 + i) % PS];
        return field_length(s, a) > n ? 6 : 0;
    case 40:
        s->cursor = p;
        return 0;
    case 90:
    case 91:
        return transfer(d, n, function == 90);
    }
    return 2;
}

void WinHLLAPI(unsigned short *function, unsigned char *data, unsigned short *length, unsigned short *rc)
{
    struct session s;
    int f = *function, p = *rc - 1, fd, id;
    switch (f) {
    case 1:
        fd = session_open(data[0], &s);
        if (fd >= 0) {
            session_close(fd, NULL);
            connected = data[0];
        }
        *rc = fd < 0 ? 1 : 0;
        return;
    case 2:
        *rc = connected ? 0 : 1;
        connected = 0;
        return;
    case 4:
        *rc = wait_host();
        return;
    case 9:
        *rc = set_options(data, length);
        return;
    case 10:
        *rc = query_sessions(data, length);
        return;
    case 18:
        *rc = pause_host(*length);
        return;
    case 22:
        fd = *length < 18 ? -1 : session_open(data[0], &s);
        if (fd >= 0) {
            session_close(fd, NULL);
            memcpy(data + 1, s.name, 8);
            data[9] = 'D';
            data[10] = 0;
            put_word(data + 11, ROWS);
            put_word(data + 13, COLS);
            put_word(data + 15, 37);
            data[17] = 0;
        }
        *rc = fd < 0 ? 1 : 0;
        return;
    case 23:
    case 25:
        id = data[0] == ' ' ? connected : data[0];
        fd = id ? session_open(id, &s) : -1;
        if (fd >= 0) {
            session_close(fd, NULL);
            notify_from = s.updates;
        }
        notify = f == 23 && fd >= 0 ? id : 0;
        *rc = fd < 0 ? 1 : 0;
        return;
    case 101:
    case 102:
        fd = session_open(data[0], &s);
        if (fd >= 0)
            session_close(fd, NULL);
        windows[data[0]] = f == 101 && fd >= 0;
        *rc = fd < 0 ? 1 : 0;
        return;
    case 103:
    case 104:
    case 106:
        *rc = window(f, data, *length);
        return;
    }
    fd = connected ? session_open(connected, &s) : -1;
    if (fd < 0) {
        *rc = 1;
        return;
    }
    if ((f == 8 || f == 14 || f == 15 || (f >= 30 && f <= 34) || f == 40) && (p < 0 || p >= PS))
        *rc = 7;
    else
        *rc = ps_call(f, &s, data, length, p);
    session_close(fd, &s);
}
