/*
 * Holds the sentinel session id -1 that marks a connection without an assigned session.
 */
namespace Obrotro.Portica
{
    class CommunicationChannelsConstants
    {
        public const int InvalidSessionId = -1;
    }
}
