/*
 * Stand-in for the maker's printing support DLL (ctxprn64.dll), which on Windows disconnects or removes the client
 * printers of a session. Mono finds it as libctxprn64.so for "ctxprn64.dll" (64-bit process).
 * Exports exactly what Obrotro.Portica.CtxPrn P/Invokes from ctxprn64.dll. There is no print spooler on Linux, so
 * there are no client printers to disconnect or remove: both calls return at once.
 */
#include <stdint.h>

void CtxPrnDisconnectSession(int32_t session_id)
{
}

void CtxPrnTerminateSession(int32_t session_id)
{
}
