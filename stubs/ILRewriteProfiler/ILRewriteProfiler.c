/*
 * Stand-in for the native ILRewriteProfiler library (the CLR profiler that rewrites IL and hosts
 * this helper). It is not the profiler: it rewrites nothing. It exports the functions that the
 * managed helper calls, with the signatures of Native.cs, and does their work from its own state:
 *
 *   ILREWRITE_STUB_METHODS  method table, one row a method, tab separated:
 *                           function-id  callout-kind  name  [faulty 0|1  [custom-log-arg-pos]]
 *                           ('#' starts a comment line)
 *   ILREWRITE_STUB_EVENTS   events file; every report, capture, stack trace and log call appends
 *                           one line "<function> key=value ..." with all its arguments
 *   ILREWRITE_STUB_LOG_LEVEL, ILREWRITE_STUB_BACKEND_SEGMENTS, ILREWRITE_STUB_REQ_CAPTURE,
 *   ILREWRITE_STUB_RESP_CAPTURE, ILREWRITE_STUB_DATA_TRANSFER, ILREWRITE_STUB_STACKTRACE
 *                           integer settings (default 0)
 *   ILREWRITE_STUB_CORRELATION_HEADER
 *                           name of the correlation id request header (unset: none)
 *
 * Flows are numbered from 1; the number is the tlsData handle the helper passes around. Each
 * thread has a current flow (setTlsData_Bridge / getTlsData_Bridge). A method marked faulty sets
 * inandout on its report, and on startFP when the flow is started under its name.
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct
{
    unsigned long long finfo;
    int kind;
    char *name;
    int faulty;
    int argPos;
} Method;

typedef struct
{
    long id;
    int live;
    int ended;
    long seq;
} Flow;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static Method *methods;
static int methodCount;
static Flow *flows;
static long flowCount;
static __thread long currentFlow;
static __thread char headerBuf[256];
static __thread char threadHeader[256];

static void loadTable(void)
{
    const char *path = getenv("ILREWRITE_STUB_METHODS");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[4096];
    if (!f)
        return;
    while (fgets(line, sizeof line, f))
    {
        char *fields[5] = {0};
        int n = 0;
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#' || line[0] == 0)
            continue;
        for (char *p = line; n < 5; n++)
        {
            fields[n] = p;
            p = strchr(p, '\t');
            if (!p)
            {
                n++;
                break;
            }
            *p++ = 0;
        }
        if (n < 3)
            continue;
        methods = realloc(methods, sizeof(Method) * (methodCount + 1));
        methods[methodCount].finfo = strtoull(fields[0], NULL, 0);
        methods[methodCount].kind = atoi(fields[1]);
        methods[methodCount].name = strdup(fields[2]);
        methods[methodCount].faulty = n > 3 ? atoi(fields[3]) : 0;
        methods[methodCount].argPos = n > 4 ? atoi(fields[4]) : 0;
        methodCount++;
    }
    fclose(f);
}

static Method *byId(unsigned long long finfo)
{
    pthread_once(&once, loadTable);
    for (int i = 0; i < methodCount; i++)
        if (methods[i].finfo == finfo)
            return &methods[i];
    return NULL;
}

static Method *byName(const char *name)
{
    pthread_once(&once, loadTable);
    for (int i = 0; name && i < methodCount; i++)
        if (strcmp(methods[i].name, name) == 0)
            return &methods[i];
    return NULL;
}

static int setting(const char *name)
{
    const char *v = getenv(name);
    return v ? atoi(v) : 0;
}

/* The flow of a handle, or NULL when it was never started or is freed; call under lock. */
static Flow *flowOf(intptr_t tls)
{
    if (tls <= 0 || tls > flowCount || !flows[tls - 1].live)
        return NULL;
    return &flows[tls - 1];
}

/* Appends one event line; %S is a string written with newlines escaped, NULL as (null). */
static void event(const char *fmt, ...)
{
    const char *path = getenv("ILREWRITE_STUB_EVENTS");
    va_list ap;
    FILE *f;
    if (!path)
        return;
    pthread_mutex_lock(&lock);
    f = fopen(path, "a");
    if (f)
    {
        va_start(ap, fmt);
        for (const char *p = fmt; *p; p++)
        {
            if (*p != '%')
            {
                fputc(*p, f);
                continue;
            }
            switch (*++p)
            {
            case 'S':
            {
                const char *s = va_arg(ap, const char *);
                if (!s)
                    s = "(null)";
                for (; *s; s++)
                {
                    if (*s == '\n')
                        fputs("\\n", f);
                    else if (*s != '\r')
                        fputc(*s, f);
                }
                break;
            }
            case 'd':
                fprintf(f, "%d", va_arg(ap, int));
                break;
            case 'l':
                fprintf(f, "%lld", (long long)va_arg(ap, long long));
                break;
            case 'u':
                fprintf(f, "%llu", (unsigned long long)va_arg(ap, unsigned long long));
                break;
            }
        }
        va_end(ap);
        fputc('\n', f);
        fclose(f);
    }
    pthread_mutex_unlock(&lock);
}

static const char *nameOf(unsigned long long finfo)
{
    Method *m = byId(finfo);
    return m ? m->name : "";
}

EXPORT int isCallOut(unsigned long long finfo)
{
    Method *m = byId(finfo);
    return m ? m->kind : 0;
}

EXPORT const char *getName(unsigned long long finfo)
{
    return nameOf(finfo);
}

EXPORT int getArgsPosForCustomLog(const char *methodName)
{
    Method *m = byName(methodName);
    return m ? m->argPos : 0;
}

EXPORT int getLogLevel(void) { return setting("ILREWRITE_STUB_LOG_LEVEL"); }
EXPORT int get_configBEName(void) { return setting("ILREWRITE_STUB_BACKEND_SEGMENTS"); }
EXPORT int getHttpReqCaptureFlag(void) { return setting("ILREWRITE_STUB_REQ_CAPTURE"); }
EXPORT int getHttpRespCaptureFlag(void) { return setting("ILREWRITE_STUB_RESP_CAPTURE"); }
EXPORT int SetenableNDNFDataTransferForPH(void) { return setting("ILREWRITE_STUB_DATA_TRANSFER"); }
EXPORT int enableStackTraceFromPH_Bridge(void) { return setting("ILREWRITE_STUB_STACKTRACE"); }

EXPORT const char *getCorrelationIdHeaderBridge(void)
{
    return getenv("ILREWRITE_STUB_CORRELATION_HEADER");
}

EXPORT void setTlsData_Bridge(intptr_t tls) { currentFlow = tls; }

/* The thread's current flow; a flow freed since it was set reads as none. */
EXPORT intptr_t getTlsData_Bridge(void)
{
    pthread_mutex_lock(&lock);
    intptr_t tls = flowOf(currentFlow) ? currentFlow : 0;
    pthread_mutex_unlock(&lock);
    return tls;
}

EXPORT intptr_t startFP_BridgeCore(const char *fpStr, const char *urlStr, const char *btStr, const char *ndCookie, const char *nvCookie, const char *corrId, long long qtime, long long startTime, int *inandout)
{
    Method *m = byName(urlStr);
    long id;
    pthread_mutex_lock(&lock);
    flows = realloc(flows, sizeof(Flow) * (flowCount + 1));
    id = ++flowCount;
    flows[id - 1] = (Flow){id, 1, 0, 0};
    pthread_mutex_unlock(&lock);
    currentFlow = id;
    *inandout = m ? m->faulty : 0;
    event("startFP flow=%l fp=%S url=%S bt=%S ndCookie=%S nvCookie=%S corrId=%S qtime=%l start=%l fault=%d",
          (long long)id, fpStr, urlStr, btStr, ndCookie, nvCookie, corrId, qtime, startTime, *inandout);
    return id;
}

EXPORT const char *endFP_Bridge(intptr_t tls, unsigned long long finfo, int statusCode, long long endTime)
{
    pthread_mutex_lock(&lock);
    Flow *flow = flowOf(tls);
    if (flow)
        flow->ended = 1;
    pthread_mutex_unlock(&lock);
    event("endFP flow=%l method=%S status=%d end=%l known=%d", (long long)tls, nameOf(finfo), statusCode, endTime, flow != NULL);
    return NULL;
}

EXPORT int getEndfpFlag(intptr_t tls)
{
    pthread_mutex_lock(&lock);
    Flow *flow = flowOf(tls);
    int ended = flow ? flow->ended : 0;
    pthread_mutex_unlock(&lock);
    return ended;
}

EXPORT void freeTLSData(intptr_t tls)
{
    pthread_mutex_lock(&lock);
    Flow *flow = flowOf(tls);
    if (flow)
        flow->live = 0;
    pthread_mutex_unlock(&lock);
    if (currentFlow == tls)
        currentFlow = 0;
    event("freeTLSData flow=%l known=%d", (long long)tls, flow != NULL);
}

/* Header value "<flow>-<seq>" with the next sequence number of the flow, or with its current one
   when next is 0 and the flow has had a callout; NULL without a flow. */
static const char *nextHeader(intptr_t tls, long long *seq, int next)
{
    pthread_mutex_lock(&lock);
    Flow *flow = flowOf(tls);
    if (flow)
    {
        *seq = next || flow->seq == 0 ? ++flow->seq : flow->seq;
        snprintf(threadHeader, sizeof threadHeader, "%ld-%lld", flow->id, *seq);
    }
    pthread_mutex_unlock(&lock);
    return flow ? threadHeader : NULL;
}

EXPORT const char *getCallOutInfoHeader(intptr_t tls, const char *backendName, long long *seq)
{
    const char *header = nextHeader(tls, seq, 1);
    event("getCallOutInfoHeader flow=%l backend=%S seq=%l header=%S", (long long)tls, backendName, *seq, header);
    return header;
}

EXPORT const char *getpropogationheader_Bridge(intptr_t tls)
{
    long long seq = 0;
    const char *header = nextHeader(tls, &seq, 0);
    snprintf(headerBuf, sizeof headerBuf, "%s%s%s", header ? "QualatraNDFPInstance:" : "", header ? header : "", header ? "\n" : "");
    event("getpropogationheader flow=%l header=%S", (long long)tls, header);
    return headerBuf;
}

EXPORT const char *SendToNDC_Bridge(intptr_t tls, unsigned long long finfo, int eventType, const char *urlStr, int statuscode, long long methodWallTime, unsigned long long threadId, int isCallOutDone, const char *phase, const char *dbQueryParam, long long methodStartTime, const char *backendName, int *inandout, int callout, int hashCode)
{
    Method *m = byId(finfo);
    *inandout = m ? m->faulty : 0;
    event("SendToNDC flow=%l method=%S event=%d url=%S status=%d wall=%l thread=%u calloutDone=%d phase=%S param=%S start=%l backend=%S callout=%d hash=%d fault=%d",
          (long long)tls, nameOf(finfo), eventType, urlStr, statuscode, methodWallTime, threadId, isCallOutDone, phase, dbQueryParam, methodStartTime, backendName, callout, hashCode, *inandout);
    return NULL;
}

EXPORT const char *SendToNDC_BridgeCore(intptr_t tls, unsigned long long finfo, int eventType, const char *urlStr, int statuscode, long long methodWallTime, unsigned long long threadId, int isCallOutDone, const char *phase, const char *dbQueryParam, long long methodStartTime, int hashCode, int isAsynCall)
{
    event("SendToNDCCore flow=%l method=%S event=%d url=%S status=%d wall=%l thread=%u calloutDone=%d phase=%S param=%S start=%l hash=%d async=%d",
          (long long)tls, nameOf(finfo), eventType, urlStr, statuscode, methodWallTime, threadId, isCallOutDone, phase, dbQueryParam, methodStartTime, hashCode, isAsynCall);
    return NULL;
}

EXPORT const char *SendToNDC_BridgeCore_HTTP(intptr_t tls, unsigned long long finfo, int eventType, const char *urlStr, int statuscode, long long methodWallTime, unsigned long long threadId, int isCallOutDone, const char *phase, const char *dbQueryParam, long long methodStartTime, int hashCode, long long sequence, int isAsynCall)
{
    event("SendToNDCHttp flow=%l method=%S event=%d url=%S status=%d wall=%l thread=%u calloutDone=%d phase=%S param=%S start=%l hash=%d seq=%l async=%d",
          (long long)tls, nameOf(finfo), eventType, urlStr, statuscode, methodWallTime, threadId, isCallOutDone, phase, dbQueryParam, methodStartTime, hashCode, sequence, isAsynCall);
    return NULL;
}

EXPORT void CaptureHttpReqRespHeaders(intptr_t tls, const char *buffer, const char *type, int statusCode)
{
    event("CaptureHeaders flow=%l type=%S status=%d headers=%S", (long long)tls, type, statusCode, buffer);
}

EXPORT int SendStackTraceData(const char *stacktrace)
{
    event("SendStackTraceData stack=%S", stacktrace);
    return 1;
}

EXPORT void sendStackTraceDetails(intptr_t tls, const char *stackTrace, const char *fileName, const char *className, const char *throwingClassName, const char *message, const char *throwingMethodName, int lineNumber, const char *cause)
{
    event("sendStackTraceDetails flow=%l file=%S class=%S throwingClass=%S message=%S throwingMethod=%S line=%d cause=%S stack=%S",
          (long long)tls, fileName, className, throwingClassName, message, throwingMethodName, lineNumber, cause, stackTrace);
}

EXPORT void dumpLogMessage_Bridge(intptr_t tls, const char *logMessage)
{
    event("dumpLogMessage flow=%l message=%S", (long long)tls, logMessage);
}

EXPORT void Log(int level, const char *logStr, const char *file, int line, const char *funcName)
{
    event("Log level=%d file=%S line=%d func=%S message=%S", level, file, line, funcName, logStr);
}
