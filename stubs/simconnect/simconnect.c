/*
 * Stand-in for MSFS's SimConnect.dll (the client library of Microsoft Flight Simulator), for
 * running GALSAVAN on Linux/Mono where MSFS cannot run. It exports the SimConnect_* functions
 * GalsaVan.Sim.Msfs/NativeSimConnectApi.cs imports and answers them the way the sim does:
 *   - Open queues the SIMCONNECT_RECV_OPEN packet;
 *   - AddToDataDefinition records each definition's datums in order with their types;
 *   - RequestDataOnSimObject asks for one SIMOBJECT_DATA packet per definition once a second
 *     (wall clock), packed in the definition's datum order from a flight script;
 *   - RequestSystemState("Sim") answers 1 (a flight is running), a "Sim" event subscription
 *     reports the running flight, other subscriptions are accepted;
 *   - GetNextDispatch hands the queue out; GetLastSentPacketID numbers the requests.
 * The Win32 event handle passed to Open is not signalled: the client drains on its pump timeout.
 *
 * The flight script (see flight.csv) is a CSV of keyframes: a header "t,<SimVar>,<SimVar>,..."
 * then one row per keyframe, t in seconds; an empty cell repeats the keyframe before. Values are
 * linearly interpolated between keyframes, except strings and discrete units ("bool", "number",
 * "BCO16"), which hold the value of the last keyframe reached. SimVars the script lacks read 0.
 *   GALSAVAN_SIM_SCRIPT        path of the script to play (a name not found as given is looked
 *                              up beside this library). Unset: flight.csv beside this library is
 *                              read and the aircraft stays parked at its first keyframe.
 *   GALSAVAN_SIM_SCRIPT_START  script second at which playback starts (default 0); a negative
 *                              value holds the first keyframe that many seconds longer.
 * Script time counts from the first SimConnect_Open of the process.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <locale.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define S_OK 0
#define E_FAIL ((int)0x80004005)

typedef struct { char *name, *units; unsigned type; } datum;
typedef struct { unsigned id; int n; datum *d; } definition;
typedef struct { unsigned req, def, period; } request;
typedef struct packet { struct packet *next; unsigned size; unsigned char data[]; } packet;
typedef struct {
    packet *head, *tail, *handed;
    definition *defs; int ndefs;
    request *reqs; int nreqs;
    unsigned last_packet;
    double next_tick;
} sc;

/* The script: column names, keyframe times and the cells of each keyframe. */
static char **cols; static int ncols;
static double *kt; static char ***cells; static int nrows;
static int parked;
static double t0 = -1;
static locale_t c_locale;

static double now_s(void) {
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static double num(const char *s) { return s ? strtod_l(s, NULL, c_locale) : 0; }

static char *trim(char *s) {
    while (*s == ' ' || *s == '\t') s++;
    char *e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r')) *--e = 0;
    return s;
}

/* Splits a line on commas in place; returns the field count. */
static int split(char *line, char ***out) {
    int n = 1;
    for (char *p = line; *p; p++) n += *p == ',';
    char **f = malloc(n * sizeof *f);
    for (int i = 0; i < n; i++) {
        f[i] = line;
        char *c = strchr(line, ',');
        if (c) { *c = 0; line = c + 1; }
        f[i] = trim(f[i]);
    }
    *out = f;
    return n;
}

static FILE *open_script(const char *name) {
    FILE *f = fopen(name, "r");
    Dl_info info;
    if (f || name[0] == '/' || !dladdr((void *)open_script, &info) || !info.dli_fname) return f;
    char path[4096];
    const char *slash = strrchr(info.dli_fname, '/');
    snprintf(path, sizeof path, "%.*s%s", slash ? (int)(slash - info.dli_fname + 1) : 0, info.dli_fname, name);
    return fopen(path, "r");
}

static void load_script(void) {
    const char *env = getenv("GALSAVAN_SIM_SCRIPT");
    parked = !env || !*env;
    FILE *f = open_script(parked ? "flight.csv" : env);
    if (!f) { fprintf(stderr, "SimConnect stand-in: no flight script %s\n", parked ? "flight.csv" : env); return; }
    char line[16384];
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *l = trim(line);
        if (!*l || *l == '#') continue;
        char **fields;
        int n = split(strdup(l), &fields);
        if (!cols) { cols = fields; ncols = n; continue; }
        char **row = calloc(ncols, sizeof *row);
        for (int i = 0; i < ncols; i++) row[i] = i < n && *fields[i] ? fields[i] : nrows ? cells[nrows - 1][i] : "";
        free(fields);
        kt = realloc(kt, (nrows + 1) * sizeof *kt);
        cells = realloc(cells, (nrows + 1) * sizeof *cells);
        kt[nrows] = num(row[0]);
        cells[nrows++] = row;
    }
    fclose(f);
}

/* The script's value of a SimVar at script time t: a number, or the text when str is given. */
static double value(const char *name, const char *units, double t, const char **str) {
    int c = 1;
    while (c < ncols && strcasecmp(cols[c], name)) c++;
    if (str) *str = "";
    if (c >= ncols || !nrows) return 0;
    int k = 0;
    if (!parked) while (k + 1 < nrows && kt[k + 1] <= t) k++;
    if (str) { *str = cells[k][c]; return 0; }
    double a = num(cells[k][c]);
    int discrete = !units || !strcasecmp(units, "bool") || !strcasecmp(units, "number") || !strcasecmp(units, "BCO16");
    if (parked || discrete || k + 1 >= nrows || t <= kt[k]) return a;
    double f = (t - kt[k]) / (kt[k + 1] - kt[k]);
    return a + (num(cells[k + 1][c]) - a) * f;
}

static unsigned width(unsigned type) {
    static const unsigned w[] = {0, 4, 8, 4, 8, 8, 32, 64, 128, 256, 260};
    return type < 11 ? w[type] : 0;
}

/* Appends a packet: the 12-byte header (size, version, recv id) then len payload bytes. */
static unsigned char *queue(sc *h, unsigned recv_id, unsigned len) {
    packet *p = calloc(1, sizeof *p + 12 + len);
    p->size = 12 + len;
    uint32_t hdr[3] = {p->size, 6, recv_id};
    memcpy(p->data, hdr, 12);
    if (h->tail) h->tail->next = p; else h->head = p;
    h->tail = p;
    return p->data + 12;
}

static void put32(unsigned char *b, int i, uint32_t v) { memcpy(b + 4 * i, &v, 4); }

static definition *def(sc *h, unsigned id, int add) {
    for (int i = 0; i < h->ndefs; i++) if (h->defs[i].id == id) return &h->defs[i];
    if (!add) return NULL;
    h->defs = realloc(h->defs, (h->ndefs + 1) * sizeof *h->defs);
    h->defs[h->ndefs] = (definition){id, 0, NULL};
    return &h->defs[h->ndefs++];
}

/* SIMCONNECT_RECV_SIMOBJECT_DATA: RequestID, ObjectID, DefineID, Flags, entry, outof, count, data. */
static void send_data(sc *h, request *r, double t) {
    definition *d = def(h, r->def, 0);
    if (!d || !d->n) return;
    unsigned len = 0;
    for (int i = 0; i < d->n; i++) len += width(d->d[i].type);
    unsigned char *b = queue(h, 8, 28 + len);
    uint32_t head[7] = {r->req, 0, r->def, 0, 1, 1, (uint32_t)d->n};
    memcpy(b, head, 28);
    b += 28;
    for (int i = 0; i < d->n; i++) {
        datum *x = &d->d[i];
        unsigned w = width(x->type);
        if (x->type >= 5) {
            const char *s;
            value(x->name, NULL, t, &s);
            strncpy((char *)b, s, w - 1);
        } else {
            double v = value(x->name, x->units, t, NULL);
            if (x->type == 1) { int32_t i32 = (int32_t)v; memcpy(b, &i32, 4); }
            else if (x->type == 2) { int64_t i64 = (int64_t)v; memcpy(b, &i64, 8); }
            else if (x->type == 3) { float f = (float)v; memcpy(b, &f, 4); }
            else memcpy(b, &v, 8);
        }
        b += w;
    }
}

int SimConnect_Open(void **phSimConnect, const char *szName, void *hWnd, unsigned userEventWin32,
                    void *hEventHandle, unsigned configIndex) {
    (void)szName; (void)hWnd; (void)userEventWin32; (void)hEventHandle; (void)configIndex;
    if (t0 < 0) {
        c_locale = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0);
        load_script();
        const char *start = getenv("GALSAVAN_SIM_SCRIPT_START");
        t0 = now_s() - num(start);
    }
    sc *h = calloc(1, sizeof *h);
    h->next_tick = now_s();
    /* SIMCONNECT_RECV_OPEN: 256-byte application name, application and SimConnect versions. */
    unsigned char *b = queue(h, 2, 296);
    strcpy((char *)b, "MSFS stand-in");
    uint32_t v[8] = {1, 0, 0, 0, 1, 0, 0, 0};
    memcpy(b + 256, v, sizeof v);
    *phSimConnect = h;
    return S_OK;
}

int SimConnect_Close(void *hSimConnect) {
    sc *h = hSimConnect;
    if (!h) return E_FAIL;
    for (packet *p = h->head, *n; p; p = n) { n = p->next; free(p); }
    free(h->handed);
    for (int i = 0; i < h->ndefs; i++) {
        for (int j = 0; j < h->defs[i].n; j++) { free(h->defs[i].d[j].name); free(h->defs[i].d[j].units); }
        free(h->defs[i].d);
    }
    free(h->defs); free(h->reqs); free(h);
    return S_OK;
}

int SimConnect_AddToDataDefinition(void *hSimConnect, unsigned defineId, const char *datumName,
                                   const char *unitsName, unsigned datumType, float epsilon, unsigned datumId) {
    (void)epsilon; (void)datumId;
    sc *h = hSimConnect;
    h->last_packet++;
    if (!datumName || !width(datumType)) return E_FAIL;
    definition *d = def(h, defineId, 1);
    d->d = realloc(d->d, (d->n + 1) * sizeof *d->d);
    d->d[d->n++] = (datum){strdup(datumName), unitsName ? strdup(unitsName) : NULL, datumType};
    return S_OK;
}

int SimConnect_ClearDataDefinition(void *hSimConnect, unsigned defineId) {
    sc *h = hSimConnect;
    h->last_packet++;
    definition *d = def(h, defineId, 0);
    if (!d) return S_OK;
    for (int j = 0; j < d->n; j++) { free(d->d[j].name); free(d->d[j].units); }
    d->n = 0;
    return S_OK;
}

/* period: 0 never (stops the request), 1 once, anything else once a second. */
int SimConnect_RequestDataOnSimObject(void *hSimConnect, unsigned requestId, unsigned defineId, unsigned objectId,
                                      unsigned period, unsigned flags, unsigned origin, unsigned interval,
                                      unsigned limit) {
    (void)objectId; (void)flags; (void)origin; (void)interval; (void)limit;
    sc *h = hSimConnect;
    h->last_packet++;
    int i = 0;
    while (i < h->nreqs && h->reqs[i].req != requestId) i++;
    if (i == h->nreqs) h->reqs = realloc(h->reqs, ++h->nreqs * sizeof *h->reqs);
    h->reqs[i] = (request){requestId, defineId, period};
    return S_OK;
}

int SimConnect_SubscribeToSystemEvent(void *hSimConnect, unsigned eventId, const char *systemEventName) {
    sc *h = hSimConnect;
    h->last_packet++;
    if (systemEventName && !strcasecmp(systemEventName, "Sim")) {
        /* SIMCONNECT_RECV_EVENT: GroupID, EventID, Data (1 = a flight is running). */
        unsigned char *b = queue(h, 4, 12);
        put32(b, 0, 0xFFFFFFFF); put32(b, 1, eventId); put32(b, 2, 1);
    }
    return S_OK;
}

int SimConnect_RequestSystemState(void *hSimConnect, unsigned requestId, const char *szState) {
    sc *h = hSimConnect;
    h->last_packet++;
    unsigned char *b;
    if (szState && !strcasecmp(szState, "Sim")) {
        /* SIMCONNECT_RECV_SYSTEM_STATE: RequestID, Integer, Float, 260-byte string. */
        b = queue(h, 15, 272);
        put32(b, 0, requestId); put32(b, 1, 1);
    } else {
        /* SIMCONNECT_RECV_EXCEPTION: NAME_UNRECOGNIZED for the packet, parameter 1. */
        b = queue(h, 1, 12);
        put32(b, 0, 7); put32(b, 1, h->last_packet); put32(b, 2, 1);
    }
    return S_OK;
}

int SimConnect_GetNextDispatch(void *hSimConnect, void **ppData, unsigned *pcbData) {
    sc *h = hSimConnect;
    free(h->handed);
    h->handed = NULL;
    *ppData = NULL; *pcbData = 0;
    double now = now_s();
    if (now >= h->next_tick) {
        h->next_tick = now - h->next_tick < 1 ? h->next_tick + 1 : now + 1;
        for (int i = 0; i < h->nreqs; i++) {
            if (!h->reqs[i].period) continue;
            send_data(h, &h->reqs[i], now - t0);
            if (h->reqs[i].period == 1) h->reqs[i].period = 0;
        }
    }
    packet *p = h->head;
    if (!p) return E_FAIL;
    h->head = p->next;
    if (!h->head) h->tail = NULL;
    h->handed = p;
    *ppData = p->data; *pcbData = p->size;
    return S_OK;
}

int SimConnect_GetLastSentPacketID(void *hSimConnect, unsigned *pdwError) {
    sc *h = hSimConnect;
    *pdwError = h->last_packet;
    return S_OK;
}
