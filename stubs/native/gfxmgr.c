/*
 * Stand-in for the maker's graphics manager DLL (gfxmgr.dll), which on Windows switches a session's display
 * between the physical console and the remote ICA client. Mono finds it as libgfxmgr.so for "gfxmgr.dll".
 * Exports exactly what Obrotro.Portica.Interop.GfxMgr P/Invokes. It keeps whether each session's display is remote:
 *   Connect            display handed to the remote client (needs the redraw-screen settings)
 *   Disconnect         display back to the local console; fails if it was not remote
 *   ClientCmd/RedrawRect  commands for the remote display; fail unless the display is remote
 *   DisplaySasDesktop  ICA_SAS_DESKTOP command (0 disable, 1 enable the secure attention desktop; others fail)
 *   NotifyLogon        the session's user logged on
 *   Close              forgets the session
 * There is no display driver on Linux: nothing is drawn.
 */
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <string.h>

#define MAX_SESSIONS 256

typedef struct
{
    bool used;
    int32_t session_id;
    bool remote;
} gfx_session;

static gfx_session sessions[MAX_SESSIONS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* The session's entry; a new one when create is set. Call with the lock held. */
static gfx_session *find(int32_t session_id, bool create)
{
    gfx_session *free_slot = NULL;
    for (int i = 0; i < MAX_SESSIONS; i++)
    {
        if (sessions[i].used && sessions[i].session_id == session_id)
            return &sessions[i];
        if (!sessions[i].used && free_slot == NULL)
            free_slot = &sessions[i];
    }
    if (!create || free_slot == NULL)
        return NULL;
    memset(free_slot, 0, sizeof(*free_slot));
    free_slot->used = true;
    free_slot->session_id = session_id;
    return free_slot;
}

bool Connect(int32_t session_id, const void *settings, uint32_t settings_size)
{
    if (settings == NULL || settings_size == 0)
        return false;
    pthread_mutex_lock(&lock);
    gfx_session *s = find(session_id, true);
    if (s != NULL)
        s->remote = true;
    pthread_mutex_unlock(&lock);
    return s != NULL;
}

bool Disconnect(int32_t session_id, int32_t restore_console)
{
    pthread_mutex_lock(&lock);
    gfx_session *s = find(session_id, false);
    bool ok = s != NULL && s->remote;
    if (ok)
        s->remote = false;
    pthread_mutex_unlock(&lock);
    return ok;
}

static bool remote_command(int32_t session_id, const void *data, uint32_t size)
{
    if (data == NULL || size == 0)
        return false;
    pthread_mutex_lock(&lock);
    gfx_session *s = find(session_id, false);
    bool ok = s != NULL && s->remote;
    pthread_mutex_unlock(&lock);
    return ok;
}

bool ClientCmd(int32_t session_id, const void *data, uint32_t size)
{
    return remote_command(session_id, data, size);
}

bool RedrawRect(int32_t session_id, const void *data, uint32_t size)
{
    return remote_command(session_id, data, size);
}

bool DisplaySasDesktop(int32_t session_id, const void *data, uint32_t size)
{
    if (data == NULL || size < sizeof(int32_t))
        return false;
    int32_t cmd;
    memcpy(&cmd, data, sizeof(cmd));
    return cmd == 0 || cmd == 1;
}

bool NotifyLogon(int32_t session_id)
{
    return true;
}

void Close(int32_t session_id)
{
    pthread_mutex_lock(&lock);
    gfx_session *s = find(session_id, false);
    if (s != NULL)
        memset(s, 0, sizeof(*s));
    pthread_mutex_unlock(&lock);
}
