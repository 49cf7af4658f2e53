/*
 * Extracts the Url text of each HostedService element in the list response, in document order. The
 * result is a deferred query, and every HostedService element must have a Url child.
 */
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;

namespace IxmeTec.Cloud.Monitoring.HostedServices.ResponseToEntityMappers
{
    public class HostedServiceListResponseMapper
    {
        public IEnumerable<string> MapToEntity(XDocument responseXml)
        {
            XNamespace azureNamespace = XNamespace.Get("http://schemas.microsoft.com/windowsazure");
            var hostedServiceUrls = responseXml.Descendants(azureNamespace + "HostedService").Select(serviceElement => serviceElement.Element(azureNamespace + "Url").Value);
            return hostedServiceUrls;
        }
    }
}
