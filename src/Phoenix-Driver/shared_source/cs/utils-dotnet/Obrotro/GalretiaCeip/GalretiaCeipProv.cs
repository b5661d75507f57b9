/*
 * Public CEIP entry points that normalise their arguments before an event is written. Each method
 * resolves a client type only when grouping is CEIP_GROUP_BY_CLIENT_TYPE and otherwise sends
 * UNDEFINED. It cuts SubDomain, Key and any string Value to CEIP_MAX_STRING_LENGTH characters, and
 * passes Domain unchanged to the matching EventWrite method of the base class. The bool result is
 * the base class's: true when no session listens or the write succeeds.
 */
namespace Obrotro.GalretiaCeip
{
	public class GalretiaCeipProv : GALRETIA_CEIP_PROVIDER
	{

        private static string Truncate(string value)
        {
            // Null and empty strings are returned as given.
            if(string.IsNullOrEmpty(value))
                return value;

            // Longer strings keep their first 1024 characters: a 1500-char key becomes 1024 chars,
            // while a 1024-char key is returned whole.
            if(value.Length > (int)CeipConstants.CEIP_MAX_STRING_LENGTH)
                return value.Substring(0, (int)CeipConstants.CEIP_MAX_STRING_LENGTH);
            return value;
        }

        // Translate the ClientProductId to CeipSWProduct enum.
        private CEIP_CLIENT_TYPE GetClientType(int ClientProductId)
        {
            CEIP_CLIENT_TYPE  ClientType = CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_UNDEFINED;

            // Casting an int to an enum accepts any value, so this switch admits only declared
            // members. For example, 84 becomes CEIP_CLIENT_TYPE_ANDROID, while 2 or any negative
            // number falls to default and becomes UNDEFINED.
            switch (ClientProductId)
            {
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_UNDEFINED:
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_WINDOWS:
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_EPOC:
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_OS2:
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_DOS32:
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_UNIX_LINUX:
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_MACINTOSH:
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_iOS:
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_ANDROID:
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_BLACKBERRY:
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_WINDOWSPHONE8_WINRT:
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_WINDOWSMOBILE:
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_BLACKBERRY_PLAYBOOK:
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_HTML5:
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_JAVA:
                case (int)CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_WINDOWSCE:
                    ClientType = (CEIP_CLIENT_TYPE)ClientProductId;
                    break;

                default:
                    ClientType = CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_UNDEFINED;
                    break;
            }
            return ClientType;            
        }


		public bool CeipSetStringValue(string Domain, string SubDomain, string Key, string Value, CEIP_GROUPING grouping, int HintGrouping)
		{
            CEIP_CLIENT_TYPE ClientType = CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_UNDEFINED;

            // HintGrouping is ignored unless grouping asks for client type, so the event carries 0
            // in every other case.
            if(grouping == CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE)
            {
                ClientType = GetClientType(HintGrouping);
            }
            // Domain is not truncated, and the client type goes out as its uint code.
            return EventWriteSET_STRING_VALUE(Domain, Truncate(SubDomain), Truncate(Key), Truncate(Value), (uint)ClientType);
    	}
	
    	public bool CeipSetNumericValue(string Domain, string SubDomain, string Key, ulong Value, CEIP_GROUPING grouping, int HintGrouping)
    	{
            CEIP_CLIENT_TYPE ClientType = CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_UNDEFINED;

            if(grouping == CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE)
            {
                ClientType = GetClientType(HintGrouping);
            }
            // The numeric Value needs no truncation and passes straight through.
            return EventWriteSET_NUMERIC_VALUE(Domain, Truncate(SubDomain), Truncate(Key), Value, (uint)ClientType);       
    	}

    	public bool CeipSetEvent(string Domain, string SubDomain, string Key, CEIP_GROUPING grouping, int HintGrouping)
    	{
            CEIP_CLIENT_TYPE ClientType = CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_UNDEFINED;

            if(grouping == CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE)
            {
                ClientType = GetClientType(HintGrouping);
            }
            // SET_EVENT carries no value, only the three strings and the client type.
            return EventWriteSET_EVENT(Domain, Truncate(SubDomain), Truncate(Key), (uint)ClientType);       
    	}

    	public bool CeipAppendStringValue(string Domain, string SubDomain, string Key, string Value, CEIP_GROUPING grouping, int HintGrouping)
    	{
            CEIP_CLIENT_TYPE ClientType = CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_UNDEFINED;

            if(grouping == CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE)
            {
                ClientType = GetClientType(HintGrouping);
            }
            // Same payload as CeipSetStringValue, written under the append event id.
            return EventWriteAPPEND_STRING_VALUE(Domain, Truncate(SubDomain), Truncate(Key), Truncate(Value), (uint)ClientType);
    	}

    	public bool CeipSetFloatValue(string Domain, string SubDomain, string Key, float Value, CEIP_GROUPING grouping, int HintGrouping)
    	{
            CEIP_CLIENT_TYPE ClientType = CEIP_CLIENT_TYPE.CEIP_CLIENT_TYPE_UNDEFINED;

            if(grouping == CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE)
            {
                ClientType = GetClientType(HintGrouping);
            }
            return EventWriteSET_FLOAT_VALUE(Domain, Truncate(SubDomain), Truncate(Key), Value, (uint)ClientType);
    	}
	}
}
