/*
 * Keeps one live WMI instance per type and object id, and ties its WMI lifetime to the table. The
 * first UpdateMetric for an id publishes the instance, and PurgeMetrics revokes and removes it.
 * Every public method takes the same lock, and GetMetricDict assumes that lock is held.
 */
using System;
using System.Collections.Generic;
using System.Management.Instrumentation;

namespace Obrotro.Diagnostics.Wmi
{
	/// <summary>
	/// Create, Modify and Delete take the values 0, 1 and 2.
	/// </summary>
	public enum ICAServiceUpdateType
	{
        Create = 0,
		Modify,
		Delete
	}

    internal class WmiMetricRepository : IWmiMetricRepository
    {
        Object oLock = new Object();
        Dictionary<Type, Dictionary<String, Obrotro_WMIObject>> metricTable
            = new Dictionary<Type, Dictionary<String, Obrotro_WMIObject>>();

        /// <summary>
        /// Created lazily as a WMIHelper on first use, unless a publisher was set first.
        /// </summary>
        public IWmiPublisher Publisher
        {
            get
            {
                if (_publisher == null)
                {
                    _publisher = new WMIHelper();
                }
                return _publisher;
            }

            set { _publisher = value; }
        }

        /// <summary>
        /// Creates the inner dictionary for a type on first request, so later lookups always find
        /// an entry for that type.
        /// </summary>
        private Dictionary<String, Obrotro_WMIObject> GetMetricDict(Type t)
        {
            if (!metricTable.ContainsKey(t))
            {
                metricTable[t] = new Dictionary<String, Obrotro_WMIObject>();
            }

            return metricTable[t];
        }

        public T GetMetric<T>(string objectId)
            where T : Obrotro_WMIObject, new()
        {
            lock (oLock)
            {
                // An id not yet stored yields a new, unpublished instance that is not added to the
                // table, so two calls before any update return two different objects.
                T metric = null;
                if (GetMetricDict(typeof(T)).ContainsKey(objectId))
                {
                    metric = (T)GetMetricDict(typeof(T))[objectId];
                }
                else
                {
                    metric = new T();
                }

                metric.ObjectId = objectId;
                return metric;
            }
        }

        public void UpdateMetric<T>(T metric)
            where T : Obrotro_WMIObject, new()
        {
            lock (oLock)
            {
                // Publish runs only the first time an id is stored for this type; later updates
                // replace the stored entry without publishing again.
                if (! GetMetricDict(typeof(T)).ContainsKey(metric.ObjectId))
                {
                    // publish the object
                    Publisher.Publish(metric);
                }
                GetMetricDict(typeof(T))[metric.ObjectId] = metric;
            }
        }

        public void PurgeMetrics(string objectId)
        {
            lock (oLock)
            {
                // Only the inner dictionaries change inside the loop, so enumerating the outer
                // keys stays valid. The same id is revoked under every type that holds it.
                foreach (Type t in metricTable.Keys)
                {
                    if (metricTable[t].ContainsKey(objectId))
                    {
                        // Revoke the instance
                        Obrotro_WMIObject obj = metricTable[t][objectId];
                        Publisher.Revoke(obj);

                        // Remove from local table as well
                        metricTable[t].Remove(objectId);
                    }
                }
            }
        }

        private IWmiPublisher _publisher;
    }
}
