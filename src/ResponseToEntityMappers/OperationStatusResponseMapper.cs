/*
 * Reads the ID and Status of the first Operation element in an operation-status response. When the
 * status is Failed it throws a WebException carrying the operation ID and the error code and
 * message. The gateway's polling loop and the delete that follows it therefore stop at a failed
 * operation, and any other status is returned as is.
 */
using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace IxmeTec.Cloud.Monitoring.HostedServices.ResponseToEntityMappers
{
    public class OperationStatusResponseMapper
    {
        public HostedServiceOperationStatus MapToEntity(XDocument responseXml)
        {
            XNamespace azureNamespace = XNamespace.Get("http://schemas.microsoft.com/windowsazure");
            var operationStatus = responseXml.Descendants(azureNamespace + "Operation")
                .Select(operationElement =>
                            {
                                string operationId = operationElement.Element(azureNamespace + "ID").Value;
                                string status = operationElement.Element(azureNamespace + "Status").Value;
                                return new HostedServiceOperationStatus(operationId, status);
                            }).First();

            // A Failed response must contain an Error element; without one, First throws
            // InvalidOperationException in place of the WebException below.
            if (operationStatus.Status == OperationStatus.Failed)
            {
                var error = responseXml.Descendants(azureNamespace + "Error")
                    .Select(errorElement =>
                                {
                                    string errorCode = errorElement.Element(azureNamespace + "Code").Value;
                                    string errorMessage = errorElement.Element(azureNamespace + "Message").Value;
                                    return new { Code = errorCode, Message = errorMessage };
                                }).First();
                // The message labels the operation's ID element as the Azure request ID.
                throw new WebException(String.Format("Azure request ID:{0} failed with error code: {1}. Message: {2}",
                    operationStatus.OperationId, error.Code, error.Message));

            }
            return operationStatus;
        }
    }
}
