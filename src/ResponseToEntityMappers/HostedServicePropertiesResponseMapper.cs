/*
 * Turns a hosted-service properties response into one HostedService together with its deployments.
 * Only the first HostedService element is mapped; if there is none, First throws
 * InvalidOperationException. Deployment labels arrive Base64-encoded and are decoded as UTF-8, and
 * a missing deployment Url becomes null instead of an error.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Text;

namespace IxmeTec.Cloud.Monitoring.HostedServices.ResponseToEntityMappers
{
    public class HostedServicePropertiesResponseMapper
    {
        public HostedService MapToEntity(XDocument responseXml)
        {
            XNamespace azureNamespace = XNamespace.Get("http://schemas.microsoft.com/windowsazure");
            var hostedService = responseXml.Descendants(azureNamespace + "HostedService").Select(serviceElement =>
            {
                var serviceName = serviceElement.Element(azureNamespace + "ServiceName").Value;
                var managementUri = new Uri(serviceElement.Element(azureNamespace + "Url").Value);
                // Deferred: Deployment objects are rebuilt from the XML each time the sequence is
                // enumerated, so separate enumerations give separate instances. Descendants also
                // matches Deployment elements at any depth below the service.
                var deployments = from deploymentElement in serviceElement.Descendants(azureNamespace + "Deployment")
                                  select new Deployment(
                                      deploymentElement.Element(azureNamespace + "DeploymentSlot").Value,
                                      tryGetXElementValueAsUri(deploymentElement.Element(azureNamespace + "Url")),
                                      DecodeBase64String(deploymentElement.Element(azureNamespace + "Label").Value),
                                      deploymentElement.Element(azureNamespace + "Status").Value,
                                      serviceName
                                      );

                return new HostedService(serviceName, managementUri, deployments);
            }).First();

            return hostedService;
        }

        /// <summary>
        /// Only the deployment Url is allowed to be absent; the other deployment elements are read
        /// without such a check.
        /// </summary>
        private Uri tryGetXElementValueAsUri(XElement element)
        {
            if (element != null)
            {
                return new Uri(element.Value);
            }
            return null;
        }

        /// <summary>
        /// Input that is not valid Base64 throws FormatException.
        /// </summary>
        private string DecodeBase64String(string str)
        {
            var base64EncodedBytes = Convert.FromBase64String(str);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }
    }
}
