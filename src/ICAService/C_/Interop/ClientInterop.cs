/*
 * Protocol kinds a client session can report: console, reserved, or RDP.
 */
using System;

namespace Obrotro.Portica.Interop
{
    enum WTS_CLIENTPROTOCOLTYPE : int
    {
        Console = 0,
        Reserved = 1,
        Rdp = 2
    }
}
