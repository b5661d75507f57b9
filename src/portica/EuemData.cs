/*
 * Records start and end tick counts for four named logon phases and derives each phase's elapsed
 * milliseconds.
 */
using System;
using System.Reflection;

using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    class EuemDuration
    {
        String _name = "";

        public EuemDuration(String name)
        {
            _name = name;
        }

        public UInt32 Start
        {
            get;
            set;
        }

        public UInt32 End
        {
            get;
            set;
        }

        /// <summary>
        /// Unsigned subtraction wraps in the default unchecked context, so a tick counter wrap
        /// still gives the right span: Start 4294967000 and End 200 give 496; read before
        /// DurationEnd, End is 0 and the result is 2^32 minus Start.
        /// </summary>
        public UInt32 Duration
        {
            get
            {
                return End - Start;
            }
        }
        
        public void DurationStart()
        {
            FunctionTrace tr = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // TickCount is a signed millisecond count; the cast keeps its bits, so negative values
            // after about 24.9 days of uptime become large unsigned ones.
            Start = (UInt32)Environment.TickCount;
            tr.Log(Utils.Diagnostics.FunctionTraceLevel.Performance, "{0} Start = {1}", _name, Start);
            tr.Exit();
        }

        public void DurationEnd()
        {
            FunctionTrace tr = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            End = (UInt32)Environment.TickCount;
            tr.Log(Utils.Diagnostics.FunctionTraceLevel.Performance, "{0} End = {1}", _name, End);
            tr.Exit();
        }
    }

    class EuemData
    {
        public EuemDuration CredentialAuthentication = new EuemDuration("CredentialAuthentication");
        public EuemDuration SessionCreation = new EuemDuration("SessionCreation");
        public EuemDuration LogonScript = new EuemDuration("LogonScript");
        public EuemDuration ProfileLoading = new EuemDuration("ProfileLoading");
    };
}
