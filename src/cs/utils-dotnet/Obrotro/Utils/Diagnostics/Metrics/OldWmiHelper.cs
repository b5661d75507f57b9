/*
 * Forwards WMI event firing and instance publication to System.Management.Instrumentation and
 * discards any exception, so a WMI failure never reaches the caller. Callers get no signal that a
 * call failed.
 */
using System;
using System.Management.Instrumentation;

namespace Obrotro.Diagnostics.Wmi
{
    /// <summary>
    /// Publication contract the metric repository calls through, so a different publisher can be
    /// substituted.
    /// </summary>
    public interface IWmiPublisher
    {
        void Publish(Obrotro_WMIObject obj);
        void Revoke(Obrotro_WMIObject obj);
    }

    public class WMIHelper : IWMIEventLauncher, IWmiPublisher
    {
        public void Fire(Obrotro_ICAService_Session_Updated evt)
        {
            try
            {
                Instrumentation.Fire(evt);
            }
            catch (Exception) { }
        }

        public void Publish(Obrotro_WMIObject obj)
        {
            try
            {
                Instrumentation.Publish(obj);
            }
            catch (Exception) { }
        }

        public void Revoke(Obrotro_WMIObject obj)
        {
            try
            {
                Instrumentation.Revoke(obj);
            }
            catch (Exception) { }
        }
    }
}
