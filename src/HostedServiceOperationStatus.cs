/*
 * Pairs an asynchronous management operation's ID with its status string; the gateway compares
 * that string against the OperationStatus constants.
 */
namespace IxmeTec.Cloud.Monitoring.HostedServices
{
    public class HostedServiceOperationStatus
    {
        public HostedServiceOperationStatus(string operationId, string status)
        {
            OperationId = operationId;
            Status = status;
        }
        public string OperationId { get; private set; }
        public string Status { get; private set; }
    }
}
