/*
 * Contract for listing a subscription's hosted services and removing one deployment slot; both
 * calls take the subscription ID and the thumbprint of the signing certificate.
 */
using System.Collections.Generic;

namespace IxmeTec.Cloud.Monitoring.HostedServices
{
    public interface IHostedServiceManagement
    {
        IEnumerable<HostedService> GetHostedServicesForSubscription(string subscriptionId, string certificateThumbprint);
        void KillHostedServiceDeployment(string subscriptionId, string certificateThumbprint, string hostedServiceName, string slot);                        
    }
}
