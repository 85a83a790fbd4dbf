/*
 * RallaVan32: a stand-in for the native VISA library RallaVan32.dll, which can't be had here.
 * It is not a VISA implementation: it simulates a resource manager and, for every resource named
 * in the text file that RALLAVAN32_RESOURCES points at, one echo instrument that hands back what
 * was written to it. Each entry point carries the export ordinal (#n) the project binds it by.
 * Built with gcc -shared -fPIC -pthread into a file named RallaVan32.dll (RallaVan32.targets).
 */
#include <pthread.h>
#include <regex.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define EXPORT(ord) __asm__("\"#" #ord "\"")

#define VI_SUCCESS 0
#define VI_SUCCESS_EVENT_EN 0x3FFF0002
#define VI_SUCCESS_EVENT_DIS 0x3FFF0003
#define VI_SUCCESS_QUEUE_NEMPTY 0x3FFF0080
#define VI_SUCCESS_NESTED_SHARED 0x3FFF0099
#define VI_SUCCESS_NESTED_EXCLUSIVE 0x3FFF009A
#define VI_WARN_NSUP_BUF 0x3FFF0088
#define VI_SUCCESS_TERM_CHAR 0x3FFF0005
#define VI_SUCCESS_MAX_CNT 0x3FFF0006
#define VI_ERR(code) ((int)(0xBFFF0000u | (code)))
#define VI_ERROR_INV_OBJECT VI_ERR(0x0E)
#define VI_ERROR_RSRC_LOCKED VI_ERR(0x0F)
#define VI_ERROR_INV_EXPR VI_ERR(0x10)
#define VI_ERROR_RSRC_NFOUND VI_ERR(0x11)
#define VI_ERROR_INV_RSRC_NAME VI_ERR(0x12)
#define VI_ERROR_TMO VI_ERR(0x15)
#define VI_ERROR_NSUP_ATTR VI_ERR(0x1D)
#define VI_ERROR_INV_EVENT VI_ERR(0x26)
#define VI_ERROR_INV_MECH VI_ERR(0x27)
#define VI_ERROR_HNDLR_NINSTALLED VI_ERR(0x28)
#define VI_ERROR_INV_HNDLR_REF VI_ERR(0x29)
#define VI_ERROR_INV_JOB_ID VI_ERR(0x1C)
#define VI_ERROR_NENABLED VI_ERR(0x2F)
#define VI_ERROR_ABORT VI_ERR(0x30)
#define VI_ERROR_INV_LOCK_TYPE VI_ERR(0x20)
#define VI_ERROR_INV_MASK VI_ERR(0x3D)
#define VI_ERROR_NSUP_OPER VI_ERR(0x67)
#define VI_ERROR_INV_MODE VI_ERR(0x91)
#define VI_ERROR_SESN_NLOCKED VI_ERR(0x9C)

#define ATTR_RSRC_CLASS 0xBFFF0001u
#define ATTR_RSRC_NAME 0xBFFF0002u
#define ATTR_RSRC_IMPL_VERSION 0x3FFF0003u
#define ATTR_RSRC_LOCK_STATE 0x3FFF0004u
#define ATTR_MAX_QUEUE_LENGTH 0x3FFF0005u
#define ATTR_SEND_END_EN 0x3FFF0016u
#define ATTR_TERMCHAR 0x3FFF0018u
#define ATTR_TMO_VALUE 0x3FFF001Au
#define ATTR_GPIB_READDR_EN 0x3FFF001Bu
#define ATTR_IO_PROT 0x3FFF001Cu
#define ATTR_DMA_ALLOW_EN 0x3FFF001Eu
#define ATTR_ASRL_BAUD 0x3FFF0021u
#define ATTR_ASRL_DATA_BITS 0x3FFF0022u
#define ATTR_ASRL_PARITY 0x3FFF0023u
#define ATTR_ASRL_STOP_BITS 0x3FFF0024u
#define ATTR_ASRL_FLOW_CNTRL 0x3FFF0025u
#define ATTR_TERMCHAR_EN 0x3FFF0038u
#define ATTR_MANF_NAME 0xBFFF0072u
#define ATTR_MODEL_NAME 0xBFFF0077u
#define ATTR_ASRL_AVAIL_NUM 0x3FFF00ACu
#define ATTR_ASRL_CTS_STATE 0x3FFF00AEu
#define ATTR_ASRL_DCD_STATE 0x3FFF00AFu
#define ATTR_ASRL_DSR_STATE 0x3FFF00B1u
#define ATTR_ASRL_DTR_STATE 0x3FFF00B2u
#define ATTR_ASRL_END_IN 0x3FFF00B3u
#define ATTR_ASRL_END_OUT 0x3FFF00B4u
#define ATTR_ASRL_REPLACE_CHAR 0x3FFF00BEu
#define ATTR_ASRL_RI_STATE 0x3FFF00BFu
#define ATTR_ASRL_RTS_STATE 0x3FFF00C0u
#define ATTR_ASRL_XON_CHAR 0x3FFF00C1u
#define ATTR_ASRL_XOFF_CHAR 0x3FFF00C2u
#define ATTR_MANF_ID 0x3FFF00D9u
#define ATTR_MODEL_CODE 0x3FFF00DFu
#define ATTR_INTF_INST_NAME 0xBFFF00E9u
#define ATTR_INTF_TYPE 0x3FFF0171u
#define ATTR_GPIB_PRIMARY_ADDR 0x3FFF0172u
#define ATTR_GPIB_SECONDARY_ADDR 0x3FFF0173u
#define ATTR_RSRC_MANF_NAME 0xBFFF0174u
#define ATTR_RSRC_MANF_ID 0x3FFF0175u
#define ATTR_INTF_NUM 0x3FFF0176u
#define ATTR_GPIB_REN_STATE 0x3FFF0181u
#define ATTR_GPIB_UNADDR_EN 0x3FFF0184u
#define ATTR_TCPIP_ADDR 0xBFFF0195u
#define ATTR_TCPIP_HOSTNAME 0xBFFF0196u
#define ATTR_TCPIP_PORT 0x3FFF0197u
#define ATTR_TCPIP_DEVICE_NAME 0xBFFF0199u
#define ATTR_TCPIP_NODELAY 0x3FFF019Au
#define ATTR_TCPIP_KEEPALIVE 0x3FFF019Bu
#define ATTR_4882_COMPLIANT 0x3FFF019Fu
#define ATTR_USB_SERIAL_NUM 0xBFFF01A0u
#define ATTR_USB_INTFC_NUM 0x3FFF01A1u
#define ATTR_USB_PROTOCOL 0x3FFF01A7u
#define ATTR_USB_MAX_INTR_SIZE 0x3FFF01AFu
#define ATTR_TLS_IS_PERPETUAL 0x3FFF0273u
#define ATTR_TLS_CERT_SIZE 0x3FFF0277u
#define ATTR_HISLIP_OVERLAP_EN 0x3FFF0300u
#define ATTR_HISLIP_VERSION 0x3FFF0301u
#define ATTR_HISLIP_MAX_MESSAGE_KB 0x3FFF0302u
#define ATTR_TCPIP_IS_HISLIP 0x3FFF0303u
#define ATTR_HISLIP_ENCRYPTION_EN 0x3FFF0304u
#define ATTR_RSIB_VERSION 0x3FFC0003u
#define ATTR_RSNRP_VERSION 0x3FFC0004u
#define ATTR_FIND_TIMEOUT 0x0FAF0001u
#define ATTR_FIND_MODE 0x0FAF0002u
#define ATTR_LXI_FIRST 0x8FAF0003u
#define ATTR_JOB_ID 0x3FFF4006u
#define ATTR_EVENT_TYPE 0x3FFF4010u
#define ATTR_STATUS 0x3FFF4025u
#define ATTR_RET_COUNT 0x3FFF4026u

#define EVENT_IO_COMPLETION 0x3FFF2009
#define EVENT_SERVICE_REQ 0x3FFF200B
#define ALL_ENABLED_EVENTS 0x3FFF7FFF
#define VI_QUEUE 1
#define VI_HNDLR 2
#define VI_EXCLUSIVE_LOCK 1
#define VI_SHARED_LOCK 2

#define INTF_TCPIP 6
#define INTF_RSNRP 0x8100
#define STR_MAX 256
#define LXI_COUNT 6
#define IMPL_VERSION 0x00500800 /* 5.8.0 */

/* The event types a session can enable, by index. */
static const uint32_t g_event_types[] = {
    0x3FFF2009, 0xBFFF200A, 0x3FFF200B, 0x3FFF200D, 0xBFFF200E, 0x3FFF2012, 0x3FFF2013,
    0x3FFF2014, 0x3FFF201D, 0x3FFF201E, 0x3FFF2020, 0xBFFF2021, 0x3FFF2036, 0x3FFF2037,
};
#define NEVENTS ((int)(sizeof g_event_types / sizeof g_event_types[0]))

/* The TLS strings: certificate issuer, subject and expiration date, SASL mechanism, cipher suite
 * and the certificate itself. */
static const uint32_t g_tls_strings[] = { 0xBFFF0270, 0xBFFF0271, 0xBFFF0272, 0xBFFF0274, 0xBFFF0275, 0xBFFF0276 };

typedef int (*handler_fn)(int vi, int type, int context, int user);

enum kind { K_NONE, K_RM, K_SESSION, K_FIND, K_EVENT };

typedef struct {
    uint32_t id;
    int num;
    char str[STR_MAX];
} attr_t;

/* A resource the file lists: its expanded name and the LXI strings after it. */
typedef struct {
    char name[STR_MAX];
    char lxi[LXI_COUNT][STR_MAX];
} rsrc_t;

typedef struct {
    char alias[STR_MAX];
    char target[STR_MAX];
} alias_t;

/* One message written to an instrument; it ends with END. */
typedef struct msg {
    struct msg *next;
    size_t len, pos;
    unsigned char data[];
} msg_t;

/* The echo instrument behind a resource, shared by every session opened on it, with the locks
 * held on the resource and the data of the last USB control-out transfer. */
typedef struct instr {
    struct instr *next;
    char name[STR_MAX];
    msg_t *head, *tail;
    char shared_key[STR_MAX];
    unsigned char control[0x10000];
    int control_len;
} instr_t;

typedef struct {
    int kind;
    attr_t *attrs;
    int nattrs;
    /* resource manager */
    rsrc_t *rsrcs;
    int nrsrcs;
    alias_t *aliases;
    int naliases;
    /* find list: the matching entries, each with its LXI strings */
    rsrc_t *found;
    int nfound, next;
    /* session: its resource manager, its instrument, and per event type the enabled mechanisms
     * and handler */
    int rm;
    instr_t *instr;
    int mech[NEVENTS];
    handler_fn handler[NEVENTS];
    int user[NEVENTS];
    int *queue; /* event contexts waiting for viWaitOnEvent, oldest first */
    int nqueue;
    int locks[3]; /* how often the session holds the exclusive [1] and shared [2] lock */
} obj_t;

/* A handler call made once the library's lock is released. */
typedef struct {
    handler_fn fn;
    int vi, type, context, user;
} call_t;

typedef struct {
    call_t *v;
    int n;
} calls_t;

/* An asynchronous read or write. */
typedef struct job {
    struct job *next;
    int id, vi, is_read, count, aborted;
    unsigned char *buf;
} job_t;

/* A parsed resource name. */
typedef struct {
    int type, num, port, prim, sec, manf, model, intf;
    char prefix[8], cls[8], exp[STR_MAX], alias[STR_MAX], host[STR_MAX], dev[STR_MAX], serial[STR_MAX];
} parsed_t;

static pthread_mutex_t g_mx = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_cv = PTHREAD_COND_INITIALIZER;
static obj_t **g_objs;
static int g_nobjs = 1; /* handle 0 is never given out */
static instr_t *g_instrs;
static job_t *g_jobs;
static int g_next_job = 1;
static int g_next_key = 1;

static void copy_str(char *dst, const char *src)
{
    snprintf(dst, STR_MAX, "%s", src);
}

static obj_t *get_obj(int h, int kind)
{
    if (h <= 0 || h >= g_nobjs || !g_objs[h] || (kind && g_objs[h]->kind != kind))
        return NULL;
    return g_objs[h];
}

static int new_obj(int kind)
{
    if ((g_nobjs & (g_nobjs - 1)) == 0) /* the table doubles whenever it is full */
        g_objs = realloc(g_objs, sizeof(obj_t *) * (size_t)(g_nobjs * 2));
    g_objs[g_nobjs] = calloc(1, sizeof(obj_t));
    g_objs[g_nobjs]->kind = kind;
    return g_nobjs++;
}

static attr_t *find_attr(obj_t *o, uint32_t id)
{
    for (int i = 0; i < o->nattrs; i++)
        if (o->attrs[i].id == id)
            return &o->attrs[i];
    return NULL;
}

static attr_t *put_attr(obj_t *o, uint32_t id)
{
    attr_t *a = find_attr(o, id);
    if (a)
        return a;
    o->attrs = realloc(o->attrs, sizeof(attr_t) * (size_t)(o->nattrs + 1));
    a = &o->attrs[o->nattrs++];
    memset(a, 0, sizeof *a);
    a->id = id;
    return a;
}

static void set_num(obj_t *o, uint32_t id, int v)
{
    put_attr(o, id)->num = v;
}

static void set_str(obj_t *o, uint32_t id, const char *v)
{
    copy_str(put_attr(o, id)->str, v);
}

static int get_num(obj_t *o, uint32_t id)
{
    attr_t *a = find_attr(o, id);
    return a ? a->num : 0;
}

/* ---- resource names ---- */

static int parse_uint(const char *s, int *v)
{
    char *end;
    if (!*s)
        return 0;
    long n = strtol(s, &end, 0);
    if (*end || n < 0 || n > 0xFFFF)
        return 0;
    *v = (int)n;
    return 1;
}

/* Parses a resource name without aliases; 0 when it is not a VISA resource name. */
static int parse_plain(const char *name, parsed_t *p)
{
    char buf[STR_MAX], *tok[8];
    int n = 0;
    memset(p, 0, sizeof *p);
    copy_str(buf, name);
    for (char *s = buf;; ) {
        if (n == 8)
            return 0;
        tok[n++] = s;
        char *sep = strstr(s, "::");
        if (!sep)
            break;
        *sep = 0;
        s = sep + 2;
    }
    for (int i = 0; i < n; i++)
        if (!*tok[i])
            return 0;
    /* the first token is the interface prefix with an optional board number */
    size_t plen = 0;
    while (tok[0][plen] && !(tok[0][plen] >= '0' && tok[0][plen] <= '9'))
        plen++;
    if (plen == 0 || plen >= sizeof p->prefix)
        return 0;
    for (size_t i = 0; i < plen; i++)
        p->prefix[i] = (char)(tok[0][i] >= 'a' && tok[0][i] <= 'z' ? tok[0][i] - 32 : tok[0][i]);
    if (tok[0][plen]) {
        for (const char *d = tok[0] + plen; *d; d++)
            if (*d < '0' || *d > '9')
                return 0;
        if (!parse_uint(tok[0] + plen, &p->num))
            return 0;
    }
    char **arg = tok + 1;
    int nargs = n - 1;
    const char *last = nargs ? arg[nargs - 1] : "";
    strcpy(p->cls, "INSTR");
    p->sec = 0xFFFF;
    if (!strcmp(p->prefix, "TCPIP")) {
        p->type = INTF_TCPIP;
        if (!strcasecmp(last, "SOCKET")) {
            if (nargs != 3 || !parse_uint(arg[1], &p->port))
                return 0;
            strcpy(p->cls, "SOCKET");
            copy_str(p->host, arg[0]);
            snprintf(p->exp, STR_MAX, "TCPIP%d::%s::%d::SOCKET", p->num, p->host, p->port);
            return 1;
        }
        if (!strcasecmp(last, "INSTR"))
            nargs--;
        if (nargs < 1 || nargs > 2)
            return 0;
        copy_str(p->host, arg[0]);
        copy_str(p->dev, nargs == 2 ? arg[1] : "inst0");
        snprintf(p->exp, STR_MAX, "TCPIP%d::%s::%s::INSTR", p->num, p->host, p->dev);
        return 1;
    }
    if (!strcmp(p->prefix, "GPIB")) {
        p->type = 1;
        if (nargs == 1 && !strcasecmp(last, "INTFC")) {
            strcpy(p->cls, "INTFC");
            snprintf(p->exp, STR_MAX, "GPIB%d::INTFC", p->num);
            return 1;
        }
        if (!strcasecmp(last, "INSTR"))
            nargs--;
        if (nargs < 1 || nargs > 2 || !parse_uint(arg[0], &p->prim) || p->prim > 30 ||
            (nargs == 2 && (!parse_uint(arg[1], &p->sec) || p->sec > 31)))
            return 0;
        if (nargs == 2)
            snprintf(p->exp, STR_MAX, "GPIB%d::%d::%d::INSTR", p->num, p->prim, p->sec);
        else
            snprintf(p->exp, STR_MAX, "GPIB%d::%d::INSTR", p->num, p->prim);
        return 1;
    }
    if (!strcmp(p->prefix, "ASRL")) {
        p->type = 4;
        if (!strcasecmp(last, "INSTR"))
            nargs--;
        if (nargs != 0)
            return 0;
        snprintf(p->exp, STR_MAX, "ASRL%d::INSTR", p->num);
        return 1;
    }
    if (!strcmp(p->prefix, "VXI")) {
        p->type = 2;
        if (!strcasecmp(last, "INSTR"))
            nargs--;
        if (nargs != 1 || !parse_uint(arg[0], &p->prim))
            return 0;
        snprintf(p->exp, STR_MAX, "VXI%d::%d::INSTR", p->num, p->prim);
        return 1;
    }
    if (!strcmp(p->prefix, "RSIB")) {
        p->type = INTF_TCPIP;
        if (!strcasecmp(last, "INSTR"))
            nargs--;
        if (nargs != 1)
            return 0;
        copy_str(p->host, arg[0]);
        snprintf(p->exp, STR_MAX, "RSIB%d::%s::INSTR", p->num, p->host);
        return 1;
    }
    if (!strcmp(p->prefix, "USB") || !strcmp(p->prefix, "RSNRP")) {
        int usb = !strcmp(p->prefix, "USB");
        p->type = usb ? 7 : INTF_RSNRP;
        if (usb && !strcasecmp(last, "RAW"))
            strcpy(p->cls, "RAW");
        if (!strcasecmp(last, "INSTR") || !strcmp(p->cls, "RAW"))
            nargs--;
        if (nargs < 3 || nargs > (usb ? 4 : 3) || !parse_uint(arg[0], &p->manf) || !parse_uint(arg[1], &p->model) ||
            (nargs == 4 && !parse_uint(arg[3], &p->intf)))
            return 0;
        copy_str(p->serial, arg[2]);
        int len = snprintf(p->exp, STR_MAX, "%s%d::0x%04X::0x%04X::%s", p->prefix, p->num, p->manf, p->model, p->serial);
        if (nargs == 4)
            len += snprintf(p->exp + len, STR_MAX - (size_t)len, "::%d", p->intf);
        snprintf(p->exp + len, STR_MAX - (size_t)len, "::%s", p->cls);
        return 1;
    }
    return 0;
}

/* Parses a resource name, resolving the resource manager's aliases first. */
static int parse_name(obj_t *rm, const char *name, parsed_t *p)
{
    for (int i = 0; i < rm->naliases; i++)
        if (!strcasecmp(rm->aliases[i].alias, name)) {
            if (!parse_plain(rm->aliases[i].target, p))
                return 0;
            copy_str(p->alias, rm->aliases[i].alias);
            return 1;
        }
    return parse_plain(name, p);
}

static void trim(char *s)
{
    size_t n = strlen(s);
    while (n && (s[n - 1] == '\n' || s[n - 1] == '\r' || s[n - 1] == ' ' || s[n - 1] == '\t'))
        s[--n] = 0;
    size_t lead = strspn(s, " \t");
    memmove(s, s + lead, n - lead + 1);
}

/* Reads the instruments present from the file RALLAVAN32_RESOURCES names. */
static void load_resources(obj_t *rm)
{
    const char *path = getenv("RALLAVAN32_RESOURCES");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[2048];
    parsed_t p;
    if (!f)
        return;
    while (fgets(line, sizeof line, f)) {
        trim(line);
        if (!*line || *line == '#')
            continue;
        char *eq = strchr(line, '=');
        if (eq && !memchr(line, '|', (size_t)(eq - line))) {
            *eq = 0;
            trim(line);
            trim(eq + 1);
            rm->aliases = realloc(rm->aliases, sizeof(alias_t) * (size_t)(rm->naliases + 1));
            copy_str(rm->aliases[rm->naliases].alias, line);
            copy_str(rm->aliases[rm->naliases++].target, eq + 1);
            continue;
        }
        char *field = strchr(line, '|');
        if (field)
            *field++ = 0;
        trim(line);
        if (!parse_plain(line, &p))
            continue;
        rm->rsrcs = realloc(rm->rsrcs, sizeof(rsrc_t) * (size_t)(rm->nrsrcs + 1));
        rsrc_t *r = &rm->rsrcs[rm->nrsrcs++];
        memset(r, 0, sizeof *r);
        copy_str(r->name, p.exp);
        for (int i = 0; i < LXI_COUNT && field; i++) {
            char *next = strchr(field, '|');
            if (next)
                *next++ = 0;
            trim(field);
            copy_str(r->lxi[i], field);
            field = next;
        }
    }
    fclose(f);
}

static int find_rsrc(obj_t *rm, const char *exp)
{
    for (int i = 0; i < rm->nrsrcs; i++)
        if (!strcasecmp(rm->rsrcs[i].name, exp))
            return i;
    return -1;
}

static instr_t *get_instr(const char *name)
{
    instr_t *in;
    for (in = g_instrs; in; in = in->next)
        if (!strcasecmp(in->name, name))
            return in;
    in = calloc(1, sizeof *in);
    copy_str(in->name, name);
    in->next = g_instrs;
    g_instrs = in;
    return in;
}

static void drop_messages(instr_t *in)
{
    while (in->head) {
        msg_t *m = in->head;
        in->head = m->next;
        free(m);
    }
    in->tail = NULL;
}

/* Whether another session's lock on s's resource keeps s from taking a lock of the type with the
 * key; for type 0, from reading and writing, which only an exclusive lock prevents. */
static int locked_by_other(obj_t *s, int type, const char *key)
{
    for (int h = 1; h < g_nobjs; h++) {
        obj_t *o = get_obj(h, K_SESSION);
        if (!o || o == s || o->instr != s->instr)
            continue;
        if (o->locks[VI_EXCLUSIVE_LOCK] || (o->locks[VI_SHARED_LOCK] && (type == VI_EXCLUSIVE_LOCK ||
            (type == VI_SHARED_LOCK && (!key || strcmp(key, s->instr->shared_key))))))
            return 1;
    }
    return 0;
}

static void update_lock_state(obj_t *s)
{
    set_num(s, ATTR_RSRC_LOCK_STATE, s->locks[VI_EXCLUSIVE_LOCK] ? VI_EXCLUSIVE_LOCK : s->locks[VI_SHARED_LOCK] ? VI_SHARED_LOCK : 0);
}

/* Waits on the library's condition until the deadline; 0 once it has passed. */
static int wait_until(const struct timespec *deadline)
{
    if (!deadline) {
        pthread_cond_wait(&g_cv, &g_mx);
        return 1;
    }
    return pthread_cond_timedwait(&g_cv, &g_mx, deadline) == 0;
}

/* The deadline for a VISA timeout in milliseconds; NULL for VI_TMO_INFINITE. */
static struct timespec *deadline_after(int ms, struct timespec *ts)
{
    if (ms == -1)
        return NULL;
    clock_gettime(CLOCK_REALTIME, ts);
    ts->tv_sec += ms / 1000;
    ts->tv_nsec += (long)(ms % 1000) * 1000000L;
    if (ts->tv_nsec >= 1000000000L) {
        ts->tv_sec++;
        ts->tv_nsec -= 1000000000L;
    }
    return ts;
}

/* ---- exported entry points ---- */

int viOpenDefaultRM(int *vi) EXPORT(141);
int viOpenDefaultRM(int *vi)
{
    pthread_mutex_lock(&g_mx);
    int h = new_obj(K_RM);
    obj_t *rm = g_objs[h];
    set_str(rm, ATTR_RSRC_MANF_NAME, "RallaVan32 VISA stand-in");
    set_num(rm, ATTR_RSRC_MANF_ID, 0x0FFF);
    set_num(rm, ATTR_RSRC_IMPL_VERSION, IMPL_VERSION);
    set_num(rm, ATTR_FIND_TIMEOUT, 1000);
    set_num(rm, ATTR_FIND_MODE, 1);
    load_resources(rm);
    *vi = h;
    pthread_mutex_unlock(&g_mx);
    return VI_SUCCESS;
}

static int viCloseLocked(int vi);
static int viCloseLocked(int vi)
{
    obj_t *o = get_obj(vi, 0);
    if (!o)
        return VI_ERROR_INV_OBJECT;
    g_objs[vi] = NULL;
    o->locks[VI_EXCLUSIVE_LOCK] = o->locks[VI_SHARED_LOCK] = 0;
    for (int i = 0; i < o->nqueue; i++)
        viCloseLocked(o->queue[i]);
    for (int h = 1; o->kind == K_RM && h < g_nobjs; h++) /* with it, the sessions opened through it */
        if (g_objs[h] && g_objs[h]->kind == K_SESSION && g_objs[h]->rm == vi)
            viCloseLocked(h);
    free(o->queue);
    free(o->attrs);
    free(o->rsrcs);
    free(o->aliases);
    free(o->found);
    free(o);
    pthread_cond_broadcast(&g_cv);
    return VI_SUCCESS;
}

int viClose(int vi) EXPORT(132);
int viClose(int vi)
{
    pthread_mutex_lock(&g_mx);
    int status = viCloseLocked(vi);
    pthread_mutex_unlock(&g_mx);
    return status;
}

int viGetAttribute(int vi, uint32_t id, void *value) EXPORT(133);
int viGetAttribute(int vi, uint32_t id, void *value)
{
    int status = VI_SUCCESS;
    pthread_mutex_lock(&g_mx);
    obj_t *o = get_obj(vi, 0);
    if (o && o->kind == K_SESSION && id == ATTR_ASRL_AVAIL_NUM && get_num(o, ATTR_INTF_TYPE) == 4) {
        int waiting = 0; /* counted each time it is asked for */
        for (msg_t *m = o->instr->head; m; m = m->next)
            waiting += (int)(m->len - m->pos);
        set_num(o, id, waiting);
    }
    attr_t *a = o ? find_attr(o, id) : NULL;
    if (!o)
        status = VI_ERROR_INV_OBJECT;
    else if (!a)
        status = VI_ERROR_NSUP_ATTR;
    else if (id & 0x80000000u)
        strcpy(value, a->str);
    else
        *(int32_t *)value = a->num;
    pthread_mutex_unlock(&g_mx);
    return status;
}

/* The top bit of the attribute's code says the value is a string pointer, else a 32-bit number. */
int viSetAttribute(int vi, uint32_t id, intptr_t value) EXPORT(134);
int viSetAttribute(int vi, uint32_t id, intptr_t value)
{
    pthread_mutex_lock(&g_mx);
    obj_t *o = get_obj(vi, 0);
    if (o && (id & 0x80000000u))
        set_str(o, id, (const char *)value);
    else if (o)
        set_num(o, id, (int32_t)value);
    pthread_mutex_unlock(&g_mx);
    return o ? VI_SUCCESS : VI_ERROR_INV_OBJECT;
}

int viParseRsrcEx(int rm, const char *name, uint16_t *type, uint16_t *num, char *cls, char *exp, char *alias) EXPORT(147);
int viParseRsrcEx(int rm, const char *name, uint16_t *type, uint16_t *num, char *cls, char *exp, char *alias)
{
    parsed_t p;
    int status = VI_SUCCESS;
    pthread_mutex_lock(&g_mx);
    obj_t *o = get_obj(rm, K_RM);
    if (!o)
        status = VI_ERROR_INV_OBJECT;
    else if (!parse_name(o, name, &p))
        status = VI_ERROR_INV_RSRC_NAME;
    else {
        *type = (uint16_t)p.type;
        *num = (uint16_t)p.num;
        strcpy(cls, p.cls);
        strcpy(exp, p.exp);
        strcpy(alias, p.alias);
    }
    pthread_mutex_unlock(&g_mx);
    return status;
}

/* Turns a VISA find expression into an anchored POSIX extended expression. */
static void find_to_regex(const char *expr, char *re, size_t size)
{
    size_t n = 0;
    re[n++] = '^';
    re[n++] = '(';
    for (const char *s = expr; *s && n + 4 < size; s++) {
        if (*s == '?')
            re[n++] = '.';
        else if (*s == '\\' && s[1])
            re[n++] = *s++, re[n++] = *s;
        else if (strchr(".^${}", *s))
            re[n++] = '\\', re[n++] = *s;
        else
            re[n++] = *s;
    }
    re[n++] = ')';
    re[n++] = '$';
    re[n] = 0;
}

/* Copies the next entry of a find list out and makes its LXI strings the list's attributes. */
static int next_found(obj_t *list, char *desc)
{
    if (list->next >= list->nfound)
        return VI_ERROR_RSRC_NFOUND;
    rsrc_t *r = &list->found[list->next++];
    strcpy(desc, r->name);
    for (int i = 0; i < LXI_COUNT; i++)
        set_str(list, ATTR_LXI_FIRST + (uint32_t)i, r->lxi[i]);
    return VI_SUCCESS;
}

int viFindRsrc(int rm, const char *expr, int *vi, int *count, char *desc) EXPORT(129);
int viFindRsrc(int rm, const char *expr, int *vi, int *count, char *desc)
{
    char re[2048];
    regex_t rx;
    int status = VI_SUCCESS;
    *vi = 0;
    *count = 0;
    pthread_mutex_lock(&g_mx);
    obj_t *o = get_obj(rm, K_RM);
    find_to_regex(expr, re, sizeof re);
    if (!o)
        status = VI_ERROR_INV_OBJECT;
    else if (regcomp(&rx, re, REG_EXTENDED | REG_ICASE | REG_NOSUB))
        status = VI_ERROR_INV_EXPR;
    else {
        int h = new_obj(K_FIND);
        obj_t *list = g_objs[h];
        list->found = calloc((size_t)(o->nrsrcs + o->naliases) + 1, sizeof(rsrc_t));
        for (int i = 0; i < o->nrsrcs; i++)
            if (regexec(&rx, o->rsrcs[i].name, 0, NULL, 0) == 0)
                list->found[list->nfound++] = o->rsrcs[i];
        for (int i = 0; i < o->naliases; i++)
            if (regexec(&rx, o->aliases[i].alias, 0, NULL, 0) == 0)
                copy_str(list->found[list->nfound++].name, o->aliases[i].alias);
        regfree(&rx);
        *count = list->nfound;
        status = next_found(list, desc);
        if (status == VI_SUCCESS)
            *vi = h;
        else
            viCloseLocked(h);
    }
    pthread_mutex_unlock(&g_mx);
    return status;
}

int viFindNext(int vi, char *desc) EXPORT(130);
int viFindNext(int vi, char *desc)
{
    pthread_mutex_lock(&g_mx);
    obj_t *list = get_obj(vi, K_FIND);
    int status = list ? next_found(list, desc) : VI_ERROR_INV_OBJECT;
    pthread_mutex_unlock(&g_mx);
    return status;
}

int viLock(int vi, int type, int timeout, const char *requested_key, char *access_key) EXPORT(144);

int viOpen(int rm, const char *name, int mode, int timeout, int *vi) EXPORT(131);
int viOpen(int rm, const char *name, int mode, int timeout, int *vi)
{
    parsed_t p;
    int status = VI_SUCCESS, line;
    *vi = 0;
    pthread_mutex_lock(&g_mx);
    obj_t *o = get_obj(rm, K_RM);
    if (!o)
        status = VI_ERROR_INV_OBJECT;
    else if (!parse_name(o, name, &p))
        status = VI_ERROR_INV_RSRC_NAME;
    else if ((line = find_rsrc(o, p.exp)) < 0)
        status = VI_ERROR_RSRC_NFOUND;
    else {
        int h = new_obj(K_SESSION);
        obj_t *s = g_objs[h];
        char inst[16];
        s->rm = rm;
        s->instr = get_instr(p.exp);
        snprintf(inst, sizeof inst, "%s%d", p.prefix, p.num);
        set_str(s, ATTR_RSRC_CLASS, p.cls);
        set_str(s, ATTR_RSRC_NAME, p.exp);
        set_num(s, ATTR_INTF_TYPE, p.type);
        set_num(s, ATTR_INTF_NUM, p.num);
        set_str(s, ATTR_INTF_INST_NAME, inst);
        set_num(s, ATTR_TMO_VALUE, 2000);
        set_num(s, ATTR_TERMCHAR, 10);
        set_num(s, ATTR_TERMCHAR_EN, 0);
        set_num(s, ATTR_SEND_END_EN, 1);
        set_num(s, ATTR_MAX_QUEUE_LENGTH, 50);
        set_num(s, ATTR_RSRC_LOCK_STATE, 0);
        set_num(s, ATTR_IO_PROT, 1);
        if (p.type == INTF_TCPIP) {
            set_str(s, ATTR_TCPIP_ADDR, p.host);
            set_str(s, ATTR_TCPIP_HOSTNAME, p.host);
            if (!strcmp(p.prefix, "TCPIP")) {
                /* TLS is never on: its strings are empty, the certificate has no size */
                for (size_t i = 0; i < sizeof g_tls_strings / sizeof g_tls_strings[0]; i++)
                    set_str(s, g_tls_strings[i], "");
                set_num(s, ATTR_TLS_IS_PERPETUAL, 0);
                set_num(s, ATTR_TLS_CERT_SIZE, 0);
                set_num(s, ATTR_HISLIP_ENCRYPTION_EN, 0);
            }
            if (!strcmp(p.cls, "SOCKET")) {
                set_num(s, ATTR_TCPIP_PORT, p.port);
                set_num(s, ATTR_TCPIP_NODELAY, 1);
                set_num(s, ATTR_TCPIP_KEEPALIVE, 0);
            } else if (!strcmp(p.prefix, "TCPIP")) {
                int hislip = !strncasecmp(p.dev, "hislip", 6);
                set_str(s, ATTR_TCPIP_DEVICE_NAME, p.dev);
                set_num(s, ATTR_TCPIP_IS_HISLIP, hislip);
                if (hislip) {
                    set_num(s, ATTR_TCPIP_PORT, 4880);
                    set_num(s, ATTR_HISLIP_OVERLAP_EN, 0);
                    set_num(s, ATTR_HISLIP_VERSION, 0x00100000); /* 1.0 */
                    set_num(s, ATTR_HISLIP_MAX_MESSAGE_KB, 1024);
                }
            } else
                set_num(s, ATTR_RSIB_VERSION, IMPL_VERSION);
        } else if (p.type == 1 && !strcmp(p.cls, "INSTR")) {
            set_num(s, ATTR_GPIB_PRIMARY_ADDR, p.prim);
            set_num(s, ATTR_GPIB_SECONDARY_ADDR, p.sec);
            set_num(s, ATTR_DMA_ALLOW_EN, 0);
            set_num(s, ATTR_GPIB_READDR_EN, 1);
            set_num(s, ATTR_GPIB_UNADDR_EN, 0);
            set_num(s, ATTR_GPIB_REN_STATE, 0);
        } else if (p.type == 7 || p.type == INTF_RSNRP) {
            rsrc_t *r = &o->rsrcs[line];
            set_num(s, ATTR_MANF_ID, p.manf);
            set_num(s, ATTR_MODEL_CODE, p.model);
            set_str(s, ATTR_USB_SERIAL_NUM, p.serial);
            set_str(s, ATTR_MANF_NAME, r->lxi[0]);
            set_str(s, ATTR_MODEL_NAME, r->lxi[1]);
            if (p.type == INTF_RSNRP)
                set_num(s, ATTR_RSNRP_VERSION, IMPL_VERSION);
            else {
                set_num(s, ATTR_USB_INTFC_NUM, p.intf);
                set_num(s, ATTR_USB_PROTOCOL, 1); /* USB488 */
                set_num(s, ATTR_4882_COMPLIANT, 1);
                set_num(s, ATTR_USB_MAX_INTR_SIZE, 0);
            }
        } else if (p.type == 4) {
            set_num(s, ATTR_ASRL_BAUD, 9600);
            set_num(s, ATTR_ASRL_DATA_BITS, 8);
            set_num(s, ATTR_ASRL_PARITY, 0);
            set_num(s, ATTR_ASRL_STOP_BITS, 10);
            set_num(s, ATTR_ASRL_FLOW_CNTRL, 0);
            set_num(s, ATTR_ASRL_DTR_STATE, 1);
            set_num(s, ATTR_ASRL_RTS_STATE, 1);
            /* the stand-in has no lines to sense */
            set_num(s, ATTR_ASRL_CTS_STATE, -1);
            set_num(s, ATTR_ASRL_DCD_STATE, -1);
            set_num(s, ATTR_ASRL_DSR_STATE, -1);
            set_num(s, ATTR_ASRL_RI_STATE, -1);
            set_num(s, ATTR_ASRL_END_IN, 2);
            set_num(s, ATTR_ASRL_END_OUT, 0);
            set_num(s, ATTR_ASRL_REPLACE_CHAR, 0);
            set_num(s, ATTR_ASRL_XON_CHAR, 0x11);
            set_num(s, ATTR_ASRL_XOFF_CHAR, 0x13);
        }
        *vi = h;
    }
    pthread_mutex_unlock(&g_mx);
    /* the exclusive and shared access modes take that lock at once */
    if (*vi && (mode & (VI_EXCLUSIVE_LOCK | VI_SHARED_LOCK))) {
        char key[STR_MAX];
        status = viLock(*vi, mode & VI_EXCLUSIVE_LOCK ? VI_EXCLUSIVE_LOCK : VI_SHARED_LOCK, timeout, NULL, key);
        if (status < 0) {
            viClose(*vi);
            *vi = 0;
        } else
            status = VI_SUCCESS;
    }
    return status;
}

static int event_index(int type)
{
    for (int i = 0; i < NEVENTS; i++)
        if (g_event_types[i] == (uint32_t)type)
            return i;
    return -1;
}

/* Raises an event on a session: queued, and/or a handler call for calls, as it has enabled them.
 * The context's attributes are the event type and, for I/O completion, the job's outcome. */
static void raise_event(int vi, int type, const int *job, calls_t *calls)
{
    obj_t *s = get_obj(vi, K_SESSION);
    int e = event_index(type);
    if (!s || e < 0)
        return;
    for (int mech = VI_QUEUE; mech <= VI_HNDLR; mech++) {
        if (!(s->mech[e] & mech) || (mech == VI_QUEUE && s->nqueue >= get_num(s, ATTR_MAX_QUEUE_LENGTH)))
            continue;
        int h = new_obj(K_EVENT);
        set_num(g_objs[h], ATTR_EVENT_TYPE, type);
        if (job) {
            set_num(g_objs[h], ATTR_JOB_ID, job[0]);
            set_num(g_objs[h], ATTR_STATUS, job[1]);
            set_num(g_objs[h], ATTR_RET_COUNT, job[2]);
        }
        if (mech == VI_QUEUE) {
            s->queue = realloc(s->queue, sizeof(int) * (size_t)(s->nqueue + 1));
            s->queue[s->nqueue++] = h;
            continue;
        }
        calls->v = realloc(calls->v, sizeof(call_t) * (size_t)(calls->n + 1));
        calls->v[calls->n++] = (call_t){ s->handler[e], vi, type, h, s->user[e] };
    }
    pthread_cond_broadcast(&g_cv);
}

/* Makes the handler calls raise_event collected, without the lock; then closes their contexts. */
static void run_calls(calls_t *calls)
{
    for (int i = 0; i < calls->n; i++) {
        calls->v[i].fn(calls->v[i].vi, calls->v[i].type, calls->v[i].context, calls->v[i].user);
        pthread_mutex_lock(&g_mx);
        viCloseLocked(calls->v[i].context);
        pthread_mutex_unlock(&g_mx);
    }
    free(calls->v);
}

/* With the lock held: queues the bytes on the instrument as one message that ends with END, then
 * the instrument asks every session open on it for service. */
static int write_locked(int vi, const unsigned char *buf, int count, int *ret, calls_t *calls)
{
    obj_t *s = get_obj(vi, K_SESSION);
    *ret = 0;
    if (!s)
        return VI_ERROR_INV_OBJECT;
    if (locked_by_other(s, 0, NULL))
        return VI_ERROR_RSRC_LOCKED;
    if (count <= 0)
        return VI_SUCCESS;
    msg_t *m = malloc(sizeof *m + (size_t)count);
    m->next = NULL;
    m->len = (size_t)count;
    m->pos = 0;
    memcpy(m->data, buf, (size_t)count);
    if (s->instr->tail)
        s->instr->tail->next = m;
    else
        s->instr->head = m;
    s->instr->tail = m;
    *ret = count;
    for (int h = 1; h < g_nobjs; h++)
        if (get_obj(h, K_SESSION) && g_objs[h]->instr == s->instr)
            raise_event(h, EVENT_SERVICE_REQ, NULL, calls);
    pthread_cond_broadcast(&g_cv);
    return VI_SUCCESS;
}

/* With the lock held: reads what the instrument has to say, waiting up to the session's timeout
 * for it; *aborted set by viTerminate ends the wait. */
static int read_locked(int vi, unsigned char *buf, int count, int *ret, const int *aborted)
{
    struct timespec ts;
    int status = VI_SUCCESS_MAX_CNT, n = 0;
    obj_t *s = get_obj(vi, K_SESSION);
    *ret = 0;
    if (!s)
        return VI_ERROR_INV_OBJECT;
    if (locked_by_other(s, 0, NULL))
        return VI_ERROR_RSRC_LOCKED;
    struct timespec *deadline = deadline_after(get_num(s, ATTR_TMO_VALUE), &ts);
    while (!s->instr->head) {
        if (*aborted)
            return VI_ERROR_ABORT;
        int woken = wait_until(deadline);
        if (!get_obj(vi, K_SESSION))
            return VI_ERROR_INV_OBJECT;
        if (!woken && !s->instr->head && !*aborted)
            return VI_ERROR_TMO;
    }
    msg_t *m = s->instr->head;
    int term_en = get_num(s, ATTR_TERMCHAR_EN), term = get_num(s, ATTR_TERMCHAR) & 0xFF;
    while (n < count && m->pos < m->len) {
        unsigned char b = m->data[m->pos++];
        buf[n++] = b;
        if (term_en && b == term) {
            status = VI_SUCCESS_TERM_CHAR;
            break;
        }
    }
    if (m->pos == m->len) {
        s->instr->head = m->next;
        if (!m->next)
            s->instr->tail = NULL;
        free(m);
        if (status != VI_SUCCESS_TERM_CHAR)
            status = VI_SUCCESS;
    }
    if (n < count)
        buf[n] = 0;
    *ret = n;
    return status;
}

int viWrite(int vi, const unsigned char *buf, int count, int *ret) EXPORT(257);
int viWrite(int vi, const unsigned char *buf, int count, int *ret)
{
    calls_t calls = { NULL, 0 };
    pthread_mutex_lock(&g_mx);
    int status = write_locked(vi, buf, count, ret, &calls);
    pthread_mutex_unlock(&g_mx);
    run_calls(&calls);
    return status;
}

int viRead(int vi, unsigned char *buf, int count, int *ret) EXPORT(256);
int viRead(int vi, unsigned char *buf, int count, int *ret)
{
    static const int never = 0;
    pthread_mutex_lock(&g_mx);
    int status = read_locked(vi, buf, count, ret, &never);
    pthread_mutex_unlock(&g_mx);
    return status;
}

/* The thread of an asynchronous job: does the I/O, then raises I/O completion. */
static void *run_job(void *arg)
{
    job_t *job = arg;
    calls_t calls = { NULL, 0 };
    int result[3] = { job->id, 0, 0 };
    pthread_mutex_lock(&g_mx);
    if (job->is_read)
        result[1] = read_locked(job->vi, job->buf, job->count, &result[2], &job->aborted);
    else
        result[1] = job->aborted ? VI_ERROR_ABORT : write_locked(job->vi, job->buf, job->count, &result[2], &calls);
    for (job_t **j = &g_jobs; *j; j = &(*j)->next)
        if (*j == job) {
            *j = job->next;
            break;
        }
    raise_event(job->vi, EVENT_IO_COMPLETION, result, &calls);
    pthread_mutex_unlock(&g_mx);
    run_calls(&calls);
    free(job);
    return NULL;
}

static int start_job(int vi, unsigned char *buf, int count, int *job_id, int is_read)
{
    pthread_t thread;
    pthread_mutex_lock(&g_mx);
    if (!get_obj(vi, K_SESSION)) {
        pthread_mutex_unlock(&g_mx);
        return VI_ERROR_INV_OBJECT;
    }
    job_t *job = calloc(1, sizeof *job);
    *job = (job_t){ g_jobs, g_next_job++, vi, is_read, count, 0, buf };
    g_jobs = job;
    *job_id = job->id;
    pthread_create(&thread, NULL, run_job, job);
    pthread_detach(thread);
    pthread_mutex_unlock(&g_mx);
    return VI_SUCCESS;
}

int viReadAsync(int vi, unsigned char *buf, int count, int *job_id) EXPORT(277);
int viReadAsync(int vi, unsigned char *buf, int count, int *job_id)
{
    return start_job(vi, buf, count, job_id, 1);
}

int viWriteAsync(int vi, unsigned char *buf, int count, int *job_id) EXPORT(278);
int viWriteAsync(int vi, unsigned char *buf, int count, int *job_id)
{
    return start_job(vi, buf, count, job_id, 0);
}

int viTerminate(int vi, short degree, int job_id) EXPORT(143);
int viTerminate(int vi, short degree, int job_id)
{
    int status = VI_ERROR_INV_JOB_ID;
    (void)degree;
    pthread_mutex_lock(&g_mx);
    if (!get_obj(vi, K_SESSION))
        status = VI_ERROR_INV_OBJECT;
    for (job_t *j = g_jobs; j && status == VI_ERROR_INV_JOB_ID; j = j->next)
        if (j->id == job_id && j->vi == vi) {
            j->aborted = 1;
            status = VI_SUCCESS;
        }
    pthread_cond_broadcast(&g_cv);
    pthread_mutex_unlock(&g_mx);
    return status;
}

/* The session and the index of the event type (-1 for all, where all_ok allows it), or the
 * status that refuses them. */
static int event_target(int vi, int type, int all_ok, obj_t **s, int *e)
{
    *s = get_obj(vi, K_SESSION);
    *e = event_index(type);
    if (!*s)
        return VI_ERROR_INV_OBJECT;
    return *e < 0 && !(all_ok && type == ALL_ENABLED_EVENTS) ? VI_ERROR_INV_EVENT : VI_SUCCESS;
}

int viInstallHandler(int vi, int type, handler_fn handler, int user) EXPORT(139);
int viInstallHandler(int vi, int type, handler_fn handler, int user)
{
    obj_t *s;
    int e;
    pthread_mutex_lock(&g_mx);
    int status = event_target(vi, type, 0, &s, &e);
    if (status == VI_SUCCESS) {
        s->handler[e] = handler;
        s->user[e] = user;
    }
    pthread_mutex_unlock(&g_mx);
    return status;
}

int viUninstallHandler(int vi, int type, handler_fn handler, int user) EXPORT(140);
int viUninstallHandler(int vi, int type, handler_fn handler, int user)
{
    obj_t *s;
    int e;
    pthread_mutex_lock(&g_mx);
    int status = event_target(vi, type, 0, &s, &e);
    if (status == VI_SUCCESS && (!s->handler[e] || s->handler[e] != handler || s->user[e] != user))
        status = VI_ERROR_INV_HNDLR_REF;
    if (status == VI_SUCCESS)
        s->handler[e] = NULL;
    pthread_mutex_unlock(&g_mx);
    return status;
}

int viEnableEvent(int vi, int type, short mech, int context) EXPORT(135);
int viEnableEvent(int vi, int type, short mech, int context)
{
    obj_t *s;
    int e;
    (void)context;
    pthread_mutex_lock(&g_mx);
    int status = event_target(vi, type, 0, &s, &e);
    if (status == VI_SUCCESS && (mech != VI_QUEUE && mech != VI_HNDLR))
        status = VI_ERROR_INV_MECH;
    else if (status == VI_SUCCESS && mech == VI_HNDLR && !s->handler[e])
        status = VI_ERROR_HNDLR_NINSTALLED;
    else if (status == VI_SUCCESS && (s->mech[e] & mech))
        status = VI_SUCCESS_EVENT_EN;
    else if (status == VI_SUCCESS)
        s->mech[e] |= mech;
    pthread_mutex_unlock(&g_mx);
    return status;
}

int viDisableEvent(int vi, int type, short mech) EXPORT(136);
int viDisableEvent(int vi, int type, short mech)
{
    obj_t *s;
    int e;
    pthread_mutex_lock(&g_mx);
    int status = event_target(vi, type, 1, &s, &e);
    if (status == VI_SUCCESS) {
        status = VI_SUCCESS_EVENT_DIS;
        for (int i = 0; i < NEVENTS; i++)
            if ((e < 0 || i == e) && (s->mech[i] & mech)) {
                s->mech[i] &= ~mech;
                status = VI_SUCCESS;
            }
    }
    pthread_mutex_unlock(&g_mx);
    return status;
}

/* Takes the oldest queued context of the type (any, for e < 0) off the session's queue; 0 if none. */
static int take_queued(obj_t *s, int e)
{
    for (int i = 0; i < s->nqueue; i++) {
        int h = s->queue[i];
        if (e < 0 || get_num(g_objs[h], ATTR_EVENT_TYPE) == (int)g_event_types[e]) {
            memmove(&s->queue[i], &s->queue[i + 1], sizeof(int) * (size_t)(s->nqueue - i - 1));
            s->nqueue--;
            return h;
        }
    }
    return 0;
}

int viDiscardEvents(int vi, int type, short mech) EXPORT(137);
int viDiscardEvents(int vi, int type, short mech)
{
    obj_t *s;
    int e, h;
    pthread_mutex_lock(&g_mx);
    int status = event_target(vi, type, 1, &s, &e);
    if (status == VI_SUCCESS && (mech & VI_QUEUE))
        while ((h = take_queued(s, e)))
            viCloseLocked(h);
    pthread_mutex_unlock(&g_mx);
    return status;
}

/* Waits for a queued event; closes its context when the caller gives no place for it. */
int viWaitOnEvent(int vi, int type, int timeout, int *out_type, int *context) EXPORT(138);
int viWaitOnEvent(int vi, int type, int timeout, int *out_type, int *context)
{
    struct timespec ts, *deadline = deadline_after(timeout, &ts);
    obj_t *s;
    int e, h = 0, enabled = 0;
    pthread_mutex_lock(&g_mx);
    int status = event_target(vi, type, 1, &s, &e);
    for (int i = 0; status == VI_SUCCESS && i < NEVENTS; i++)
        enabled |= (e < 0 || i == e) && (s->mech[i] & VI_QUEUE);
    if (status == VI_SUCCESS && !enabled)
        status = VI_ERROR_NENABLED;
    while (status == VI_SUCCESS && !(h = take_queued(s, e))) {
        int woken = wait_until(deadline);
        if (!get_obj(vi, K_SESSION))
            status = VI_ERROR_INV_OBJECT;
        else if (!woken && !(h = take_queued(s, e)))
            status = VI_ERROR_TMO;
        if (h)
            break;
    }
    if (h) {
        if (out_type)
            *out_type = get_num(g_objs[h], ATTR_EVENT_TYPE);
        if (context)
            *context = h;
        else
            viCloseLocked(h);
        status = s->nqueue ? VI_SUCCESS_QUEUE_NEMPTY : VI_SUCCESS;
    }
    pthread_mutex_unlock(&g_mx);
    return status;
}

/* Locks the session's resource, waiting up to the timeout while another session's lock is in the way. */
int viLock(int vi, int type, int timeout, const char *requested_key, char *access_key)
{
    struct timespec ts, *deadline = deadline_after(timeout, &ts);
    int status = VI_SUCCESS;
    pthread_mutex_lock(&g_mx);
    obj_t *s = get_obj(vi, K_SESSION);
    const char *key = requested_key && *requested_key ? requested_key : NULL;
    if (!s)
        status = VI_ERROR_INV_OBJECT;
    else if (type != VI_EXCLUSIVE_LOCK && type != VI_SHARED_LOCK)
        status = VI_ERROR_INV_LOCK_TYPE;
    else if (type == VI_SHARED_LOCK && s->locks[VI_SHARED_LOCK])
        key = s->instr->shared_key;
    while (status == VI_SUCCESS && locked_by_other(s, type, key)) {
        int woken = wait_until(deadline);
        if (!get_obj(vi, K_SESSION))
            status = VI_ERROR_INV_OBJECT;
        else if (!woken && locked_by_other(s, type, key))
            status = VI_ERROR_TMO;
    }
    if (status == VI_SUCCESS) {
        if (s->locks[type])
            status = type == VI_EXCLUSIVE_LOCK ? VI_SUCCESS_NESTED_EXCLUSIVE : VI_SUCCESS_NESTED_SHARED;
        s->locks[type]++;
        if (type == VI_SHARED_LOCK) {
            if (!key)
                snprintf(s->instr->shared_key, STR_MAX, "RallaVan32-key-%d", g_next_key++);
            else if (key != s->instr->shared_key)
                copy_str(s->instr->shared_key, key);
            strcpy(access_key, s->instr->shared_key);
        }
        update_lock_state(s);
    }
    pthread_mutex_unlock(&g_mx);
    return status;
}

/* Gives up one hold of the session's lock, the exclusive one first. */
int viUnlock(int vi) EXPORT(145);
int viUnlock(int vi)
{
    int status = VI_SUCCESS;
    pthread_mutex_lock(&g_mx);
    obj_t *s = get_obj(vi, K_SESSION);
    if (!s)
        status = VI_ERROR_INV_OBJECT;
    else if (s->locks[VI_EXCLUSIVE_LOCK])
        s->locks[VI_EXCLUSIVE_LOCK]--;
    else if (s->locks[VI_SHARED_LOCK])
        s->locks[VI_SHARED_LOCK]--;
    else
        status = VI_ERROR_SESN_NLOCKED;
    if (s)
        update_lock_state(s);
    pthread_cond_broadcast(&g_cv);
    pthread_mutex_unlock(&g_mx);
    return status;
}

/* The instrument drops what it had to say. */
int viClear(int vi) EXPORT(260);
int viClear(int vi)
{
    pthread_mutex_lock(&g_mx);
    obj_t *s = get_obj(vi, K_SESSION);
    if (s)
        drop_messages(s->instr);
    pthread_mutex_unlock(&g_mx);
    return s ? VI_SUCCESS : VI_ERROR_INV_OBJECT;
}

/* The echo instrument does nothing with a trigger. */
int viAssertTrigger(int vi, short protocol) EXPORT(258);
int viAssertTrigger(int vi, short protocol)
{
    (void)protocol;
    pthread_mutex_lock(&g_mx);
    obj_t *s = get_obj(vi, K_SESSION);
    pthread_mutex_unlock(&g_mx);
    return s ? VI_SUCCESS : VI_ERROR_INV_OBJECT;
}

/* Message available (bit 4) while the instrument has something to say. */
int viReadSTB(int vi, uint16_t *stb) EXPORT(259);
int viReadSTB(int vi, uint16_t *stb)
{
    pthread_mutex_lock(&g_mx);
    obj_t *s = get_obj(vi, K_SESSION);
    if (s)
        *stb = s->instr->head ? 0x10 : 0;
    pthread_mutex_unlock(&g_mx);
    return s ? VI_SUCCESS : VI_ERROR_INV_OBJECT;
}

int viGpibControlREN(int vi, short mode) EXPORT(208);
int viGpibControlREN(int vi, short mode)
{
    int status = VI_SUCCESS;
    pthread_mutex_lock(&g_mx);
    obj_t *s = get_obj(vi, K_SESSION);
    if (!s)
        status = VI_ERROR_INV_OBJECT;
    else if (strcmp(find_attr(s, ATTR_RSRC_CLASS)->str, "INSTR"))
        status = VI_ERROR_NSUP_OPER;
    else if (mode < 0 || mode > 6)
        status = VI_ERROR_INV_MODE;
    else if (mode != 6)
        set_num(s, ATTR_GPIB_REN_STATE, mode != 0 && mode != 2);
    pthread_mutex_unlock(&g_mx);
    return status;
}

/* The read and write buffers can be sized; the low-level I/O buffers can't. */
int viSetBuf(int vi, short mask, int size) EXPORT(267);
int viSetBuf(int vi, short mask, int size)
{
    (void)size;
    pthread_mutex_lock(&g_mx);
    obj_t *s = get_obj(vi, K_SESSION);
    pthread_mutex_unlock(&g_mx);
    if (!s)
        return VI_ERROR_INV_OBJECT;
    if (mask & ~(1 | 2 | 16 | 32))
        return VI_ERROR_INV_MASK;
    return mask & (16 | 32) ? VI_WARN_NSUP_BUF : VI_SUCCESS;
}

/* Flushing the read side drops what the instrument had to say; the write side holds nothing. */
int viFlush(int vi, short mask) EXPORT(268);
int viFlush(int vi, short mask)
{
    int status = VI_SUCCESS;
    pthread_mutex_lock(&g_mx);
    obj_t *s = get_obj(vi, K_SESSION);
    if (!s)
        status = VI_ERROR_INV_OBJECT;
    else if (mask & ~0xFF)
        status = VI_ERROR_INV_MASK;
    else if (mask & (1 | 4 | 16 | 64))
        drop_messages(s->instr);
    pthread_mutex_unlock(&g_mx);
    return status;
}

/* The USB session of vi, or NULL with the status that refuses it. */
static obj_t *usb_session(int vi, int *status)
{
    obj_t *s = get_obj(vi, K_SESSION);
    *status = !s ? VI_ERROR_INV_OBJECT : get_num(s, ATTR_INTF_TYPE) != 7 ? VI_ERROR_NSUP_OPER : VI_SUCCESS;
    return *status == VI_SUCCESS ? s : NULL;
}

/* The control pipe is an echo too: control-in gives back the data of the last control-out. */
int viUsbControlOut(int vi, short type, short request, short value, short index, short length, const unsigned char *buf) EXPORT(293);
int viUsbControlOut(int vi, short type, short request, short value, short index, short length, const unsigned char *buf)
{
    int status;
    (void)type, (void)request, (void)value, (void)index;
    pthread_mutex_lock(&g_mx);
    obj_t *s = usb_session(vi, &status);
    if (s) {
        s->instr->control_len = (uint16_t)length;
        memcpy(s->instr->control, buf, (size_t)s->instr->control_len);
    }
    pthread_mutex_unlock(&g_mx);
    return status;
}

int viUsbControlIn(int vi, short type, short request, short value, short index, short length, unsigned char *buf, short *ret) EXPORT(294);
int viUsbControlIn(int vi, short type, short request, short value, short index, short length, unsigned char *buf, short *ret)
{
    int status;
    (void)type, (void)request, (void)value, (void)index;
    *ret = 0;
    pthread_mutex_lock(&g_mx);
    obj_t *s = usb_session(vi, &status);
    if (s) {
        int n = s->instr->control_len < (uint16_t)length ? s->instr->control_len : (uint16_t)length;
        memcpy(buf, s->instr->control, (size_t)n);
        *ret = (short)n;
    }
    pthread_mutex_unlock(&g_mx);
    return status;
}
