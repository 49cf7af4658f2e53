// Lists every deployment of a subscription's hosted services and, when a service and a slot are
// given, kills that deployment and lists them again.
// Arguments: <management API base address> <subscription ID> <certificate thumbprint> [<service> <slot>]
using System;
using IxmeTec.Cloud.Monitoring.HostedServices;

var gateway = new HostedServiceManagementGateway(args[0]);

void printDeployments()
{
    foreach (var hostedService in gateway.GetHostedServicesForSubscription(args[1], args[2]))
    {
        foreach (var deployment in hostedService.Deployments)
        {
            Console.WriteLine(deployment.ToString());
        }
    }
}

printDeployments();
if (args.Length == 5)
{
    gateway.KillHostedServiceDeployment(args[1], args[2], args[3], args[4]);
    Console.WriteLine("Killed {0} on {1}.", args[3], args[4]);
    printDeployments();
}
