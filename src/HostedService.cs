/*
 * Groups a hosted service's name, its management API URL and its deployments, as built by the
 * properties mapper; all three are set once in the constructor.
 */
using System;
using System.Collections.Generic;

namespace IxmeTec.Cloud.Monitoring.HostedServices
{
    public class HostedService
    {
        public HostedService(string serviceName, Uri managementUrl, IEnumerable<Deployment> deployments)
        {
            ServiceName = serviceName;
            ManagementUrl = managementUrl;
            // The sequence is kept as given, so a deferred LINQ query passed in is re-run against
            // its source each time Deployments is enumerated.
            Deployments = deployments;
        }
        public string ServiceName { get; private set; }
        public Uri ManagementUrl { get; private set; }
        public IEnumerable<Deployment> Deployments { get; private set; }
    }
}
