/*
 * Wraps the shared ConfigurationManager singleton with typed getters that trace entry and exit,
 * call the matching manager method, and turn any non-success Status into a COMException. Every
 * getter follows the same order: start a FunctionTrace with the requested name, preset the output
 * to a zero, false or empty default, call the manager, then pass the Status and the expected
 * ValueType to ThrowIfFailed. All of this sits inside a try whose finally always closes the trace.
 * ThrowIfFailed is the single place that logs failures and picks the HRESULT, and for a type
 * mismatch it asks the manager again for the value's real type to build the message.
 */
using System;
using System.Diagnostics;
using System.Reflection;

using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.EventLog;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// Holds no state of its own beyond the manager reference, so every instance reads the same
    /// configuration through the singleton.
    /// </summary>
    class PicaConfig
    {
        /// <summary>
        /// Taken from Singleton&lt;ConfigurationManager&gt;.Instance in the constructor; every
        /// getter and ThrowIfFailed read through it.
        /// </summary>
        private ConfigurationManager _configMgr;

        public PicaConfig()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Debug);
            _configMgr = Singleton<ConfigurationManager>.Instance;
            ft.Exit();
        }

        /// <summary>
        /// Only drops the manager reference; the singleton itself is not disposed here.
        /// </summary>
        ~PicaConfig()
        {
            _configMgr = null;
        }
        
        public void GetValueSize(string name, out uint size)
        {
            FunctionTrace ft = FunctionTrace.Enter(
                MethodInfo.GetCurrentMethod(),
                FunctionTraceLevel.Debug,
                "Name:{0}",
                name);
            try
            {
                // Assigned before the call because an out parameter must be definitely assigned
                // before it can be passed by ref; it aliases the caller's variable, so the caller
                // sees whatever was last written even if ThrowIfFailed throws.
                size = 0;
                Status status = _configMgr.GetValueSize(name, ref size);

                // PVT_ERROR is passed as the expected type because a size query is not tied to one
                // value type; it only shows up in a type-mismatch message.
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_ERROR);
            }
            finally
            {
                ft.Exit();
            }
        }

        public void GetValueType(string name, out uint type)
        {
            FunctionTrace ft = FunctionTrace.Enter(
                MethodInfo.GetCurrentMethod(),
                FunctionTraceLevel.Debug,
                "Name:{0}",
                name);
            try
            {
                type = 0;
                // The type comes back as a raw uint, the same kind of number ThrowIfFailed casts
                // to ValueType when it reports a mismatch.
                Status status = _configMgr.GetValueType(name, ref type);
                
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_ERROR);
            }
            finally
            {
                ft.Exit();
            }
        }

        public void GetBoolValue(string name, out bool value)
        {
            FunctionTrace ft = FunctionTrace.Enter(
                MethodInfo.GetCurrentMethod(),
                FunctionTraceLevel.Debug,
                "Name:{0}",
                name);
            try
            {
                value = false;
                Status status = _configMgr.GetBoolValue(name, ref value);

                // If the manager reports IncorrectType, for example because the name holds a
                // string, the exception reads "Unexpected type PVT_BOOLEAN for requested element:
                // <name>. Actual type is: ..." followed by the looked-up type.
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_BOOLEAN);
            }
            finally
            {
                ft.Exit();
            }
        }

        public void GetNumberValue(string name, out uint value)
        {
            FunctionTrace ft = FunctionTrace.Enter(
                MethodInfo.GetCurrentMethod(),
                FunctionTraceLevel.Debug,
                "Name:{0}",
                name);
            try
            {
                value = 0;
                Status status = _configMgr.GetNumberValue(name, ref value);

                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_NUMBER);
            }
            finally
            {
                ft.Exit();
            }
        }

        public void GetStringValue(string name, out string value)
        {
            FunctionTrace ft = FunctionTrace.Enter(
                MethodInfo.GetCurrentMethod(),
                FunctionTraceLevel.Debug,
                "Name:{0}",
                name);
            try
            {
                // Starts as an empty string rather than null so the ref argument is assigned and
                // the caller never gets an unassigned value.
                value = "";
                Status status = _configMgr.GetStringValue(name, ref value);

                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_STRING);
            }
            finally
            {
                ft.Exit();
            }
        }

        public void GetMultiStringValue(string name, out string value)
        {
            FunctionTrace ft = FunctionTrace.Enter(
                MethodInfo.GetCurrentMethod(),
                FunctionTraceLevel.Debug,
                "Name:{0}",
                name);
            try
            {
                value = "";
                Status status = _configMgr.GetMultiStringValue(name, ref value);

                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_MULTISTRING);
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// Takes the buffer by ref instead of out, so the caller supplies the starting array,
        /// possibly null, and no default is set here; the manager may replace it.
        /// </summary>
        public void GetBinaryValue(string name, ref byte[] value)
        {
            FunctionTrace ft = FunctionTrace.Enter(
                MethodInfo.GetCurrentMethod(),
                FunctionTraceLevel.Debug,
                "Name:{0}",
                name);
            try
            {
                Status status = _configMgr.GetBinaryValue(name, ref value);

                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_BINARY);
            }
            finally
            {
                ft.Exit();
            }
        }

        public void GetPolicyState(string name, out uint state)
        {
            FunctionTrace ft = FunctionTrace.Enter(
                MethodInfo.GetCurrentMethod(),
                FunctionTraceLevel.Debug,
                "Name:{0}",
                name);
            try
            {
                state = 0;
                // Starts at notconfigured, so that is the value converted below if the manager
                // leaves it unchanged.
                Obrotro.Portica.Configuration.PolicyState policyState = Obrotro.Portica.Configuration.PolicyState.notconfigured;
                Status status = _configMgr.GetPolicyState(name, ref policyState);
                // Copied into state before the status check, so the caller's variable is updated
                // even when ThrowIfFailed then throws; the enum's underlying number is what the
                // caller receives.
                state = (uint)policyState;

                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_POLICY);
            }
            finally
            {
                ft.Exit();
            }
        }

        public void GetDynamicNumber64Value(string name, out UInt64 value)
        {
            FunctionTrace ft = FunctionTrace.Enter(
                MethodInfo.GetCurrentMethod(),
                FunctionTraceLevel.Debug,
                "Name:{0}",
                name);
            try
            {
                value = 0;
                // Unlike the other getters, the manager fills this value through an out argument
                // rather than ref.
                Status status = _configMgr.GetDynamicNumber64Value(name, out value);

                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_UINT64);
            }
            finally
            {
                ft.Exit();
            }
        }

        public void GetChildNames(string name, out string childNames)
        {
            FunctionTrace ft = FunctionTrace.Enter(
                MethodInfo.GetCurrentMethod(),
                FunctionTraceLevel.Debug,
                "Name:{0}",
                name);
            try
            {
                childNames = "";
                Status status = _configMgr.GetChildNames(name, ref childNames);

                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_ERROR);
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// Success returns silently and ValueNotFound throws without logging; every other status is
        /// written to Trace and the event log first and then throws.
        /// </summary>
        private void ThrowIfFailed(Status status, string name, Obrotro.Portica.Configuration.ValueType expectedType)
        {
            switch (status)
            {
                case Status.Success:
                    break;
                case Status.ValueNotFound:
                    // Falls through without tracing or event logging; the exception for this
                    // status is raised after the switch.
                    break;

                default:
                    Trace.WriteLine(String.Format("Obrotro.Portica.PicaConfig.ThrowIfFailed error accessing:{0} status:{1}", name, status), "Error");
                    // IncorrectType also lands in this branch, so a type mismatch is logged before
                    // its exception is built below.
                    ObrotroProvider.EventWriteErrorConfigRequestFailed(name, status.ToString());
                    break;
            }

            if (status == Status.ValueNotFound)
            {
                // Uses HRESULT 0x80070057, distinct from the 0x80004005 used for every other
                // failure, so a COM caller can tell a missing name apart by its ErrorCode.
                throw new System.Runtime.InteropServices.COMException(String.Format("Could not find the element: {0}", name), unchecked((int)0x80070057));
            }

            if (status == Status.IncorrectType)
            {
                // uint.MaxValue marks the type as unknown until the lookup below succeeds.
                uint actualType = uint.MaxValue;

                // This second manager call happens only while building the error; its own failure
                // changes the message text, not the HRESULT.
                Status typeStatus = _configMgr.GetValueType(name, ref actualType);

                if (typeStatus == Status.Success)
                {
                    throw new System.Runtime.InteropServices.COMException(String.Format("Unexpected type {0} for requested element: {1}. Actual type is: {2}", expectedType, name, (Obrotro.Portica.Configuration.ValueType)actualType), unchecked((int)0x80004005));
                }
                else
                {
                    throw new System.Runtime.InteropServices.COMException(String.Format("Unexpected type {0} for requested element: {1}. Actual type could not be determined.", expectedType, name), unchecked((int)0x80004005));
                }
            }

            // Reached for any remaining non-success status other than ValueNotFound and
            // IncorrectType, which have already thrown.
            if (status != Status.Success)
            {
                throw new System.Runtime.InteropServices.COMException(String.Format("Error retrieving value for: {0}", name), unchecked((int)0x80004005));
            }
        }
    }
}
