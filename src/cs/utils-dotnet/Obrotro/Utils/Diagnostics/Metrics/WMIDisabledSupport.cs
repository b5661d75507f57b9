/*
 * Contracts that let callers reach the metric repository and event firing through interfaces;
 * WmiMetricRepository and WMIHelper implement them.
 */
using System.Management.Instrumentation;

namespace Obrotro.Diagnostics.Wmi
{
    public interface IWmiMetricRepository
    {
        T GetMetric<T>(string objectId) where T : Obrotro_WMIObject, new();

        void UpdateMetric<T>(T metric) where T : Obrotro_WMIObject, new();

        void PurgeMetrics(string objectId);
    }

    public interface IWMIEventLauncher
    {
        void Fire(Obrotro_ICAService_Session_Updated evt);
    }
}
