/*
 * Holds a read-only view of one deployment of a hosted service, filled from a service's details
 * XML by the properties mapper. The constructor sets every property, and the shown code never
 * changes them afterwards.
 */
using System;

namespace IxmeTec.Cloud.Monitoring.HostedServices
{
    public class Deployment
    {
        public Deployment(string slot, Uri url, string deploymentLabel, string status, string hostedServiceName)
        {
            Slot = slot;
            Status = status;
            Label = deploymentLabel;
            Url = url;
            HostedServiceName = hostedServiceName;
        }

        public string Slot { get; private set; }

        public string Status { get; private set; }

        public string Label { get; private set; }

        public Uri Url { get; private set; }

        public string HostedServiceName { get; private set; }

        public override string ToString()
        {
            // Yields, for example, "web1, v2 (Running on Production)": the service name, the
            // label, then the status and slot in parentheses.
            return String.Format("{0}, {1} ({2} on {3})", HostedServiceName, Label, Status, Slot);
        }
    }
}
