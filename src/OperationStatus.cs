/*
 * String values of an operation's Status element, compared using ordinary case-sensitive string
 * equality.
 */
namespace IxmeTec.Cloud.Monitoring.HostedServices
{
    public static class OperationStatus
    {
        public const string InProgress = "InProgress";
        public const string Failed = "Failed";
        public const string Succeeded = "Succeeded";
    }
}
