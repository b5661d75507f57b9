/*
 * Stand-in for the maker's printing support DLL (ctxprn64.dll), which on Windows disconnects or removes the client
 * printers of a session. Mono finds it as libctxprn64.so for "ctxprn64.dll" (64-bit process).
 * Exports exactly what Obrotro.Portica.CtxPrn P/Invokes from ctxprn64.dll. There is no print spooler on Linux:
 * it keeps the client-printer state of each session (connected until disconnected; a terminated session is removed).
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>

#define MAX_SESSIONS 256

enum printer_state { PRINTERS_NONE = 0, PRINTERS_CONNECTED, PRINTERS_DISCONNECTED };

typedef struct
{
    int used;
    int32_t session_id;
    enum printer_state state;
} prn_session;

static prn_session sessions[MAX_SESSIONS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static prn_session *find(int32_t session_id, int create)
{
    prn_session *free_slot = NULL;
    for (int i = 0; i < MAX_SESSIONS; i++)
    {
        if (sessions[i].used && sessions[i].session_id == session_id)
            return &sessions[i];
        if (!sessions[i].used && free_slot == NULL)
            free_slot = &sessions[i];
    }
    if (!create || free_slot == NULL)
        return NULL;
    free_slot->used = 1;
    free_slot->session_id = session_id;
    free_slot->state = PRINTERS_CONNECTED;
    return free_slot;
}

void CtxPrnDisconnectSession(int32_t session_id)
{
    pthread_mutex_lock(&lock);
    prn_session *s = find(session_id, 1);
    if (s != NULL)
        s->state = PRINTERS_DISCONNECTED;
    pthread_mutex_unlock(&lock);
}

void CtxPrnTerminateSession(int32_t session_id)
{
    pthread_mutex_lock(&lock);
    prn_session *s = find(session_id, 0);
    if (s != NULL)
        memset(s, 0, sizeof(*s));
    pthread_mutex_unlock(&lock);
}
