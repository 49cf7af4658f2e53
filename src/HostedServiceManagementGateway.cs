/*
 * Calls the hosted-services management REST API over HTTPS and signs each request with a client
 * certificate, chosen by thumbprint from the local store. Listing a subscription fetches the list
 * of service URLs first, then makes one detail request per URL and maps each result to a
 * HostedService. Killing a deployment posts a suspend request, polls the operation endpoint every
 * three seconds while the operation is InProgress, and then deletes the slot. One helper builds
 * every request with the API version header and the certificate, and the list, detail, suspend and
 * delete responses go through a helper that turns a 403 into a SecurityException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Linq;
using IxmeTec.Cloud.Monitoring.HostedServices.ResponseToEntityMappers;

namespace IxmeTec.Cloud.Monitoring.HostedServices
{
    public class HostedServiceManagementGateway : IHostedServiceManagement
    {
        /// <summary>
        /// Prefix for every request URI; each path is appended after a slash, so a trailing slash
        /// here would produce a double slash.
        /// </summary>
        private readonly string managementApiBaseAddress;

        /// <summary>
        /// Targets the public management endpoint.
        /// </summary>
        public HostedServiceManagementGateway()
            : this("https://management.core.windows.net")
        {
        }

        /// <summary>
        /// The base address is the management API's scheme, host and port, such as
        /// "https://127.0.0.1:8443", with no trailing slash.
        /// </summary>
        public HostedServiceManagementGateway(string managementApiBaseAddress)
        {
            this.managementApiBaseAddress = managementApiBaseAddress;
        }

        /// <summary>
        /// The list response only carries URLs, so each service costs one more request. ToList
        /// makes all of those requests here, before the method returns, instead of later when the
        /// caller enumerates.
        /// </summary>
        public IEnumerable<HostedService> GetHostedServicesForSubscription(string subscriptionId, string certificateThumbprint)
        {
            Trace.WriteLine("GetHostedServicesForSubscription called.", "System");
            var managementApiUri = String.Format("{0}/{1}/services/hostedservices",
                managementApiBaseAddress, subscriptionId);
            var request = createManagementApiRequest(managementApiUri, certificateThumbprint, "GET");
            var response = getResponse(request);
            var responseAsXml = loadResponseStreamIntoXml(response);
            var hostedServiceResponseMapper = new HostedServiceListResponseMapper();
            var hostedServiceUrls = hostedServiceResponseMapper.MapToEntity(responseAsXml);
            // Deferred query: getHostedServiceProperties runs for a URL only when the sequence is
            // enumerated, which happens in ToList below.
            var hostedServiceObjects = from serviceUrl in hostedServiceUrls
                                       select getHostedServiceProperties(serviceUrl, certificateThumbprint);
            return hostedServiceObjects.ToList();
        }

        /// <summary>
        /// The suspend must finish before the delete. The operation ID returned by the suspend is
        /// polled until it is no longer InProgress. A Failed operation makes the status mapper
        /// throw, so the delete is never sent in that case.
        /// </summary>
        public void KillHostedServiceDeployment(string subscriptionId, string certificateThumbprint, string hostedServiceName, string slot)
        {
            var operationId = suspendHostedServiceDeployment(subscriptionId, certificateThumbprint, hostedServiceName, slot);
            waitForOperationToComplete(subscriptionId, certificateThumbprint, operationId);
            Trace.WriteLine(String.Format("Operation completed! {0}", DateTime.Now));
            deleteHostedServiceDeployment(subscriptionId, certificateThumbprint, hostedServiceName, slot);            
        }

        private string suspendHostedServiceDeployment(string subscriptionId, string certificateThumbprint,
                                                      string hostedServiceName, string slot)
        {
            var managementApiUri =
                String.Format(
                    "{0}/{1}/services/hostedservices/{2}/deploymentslots/{3}/?comp=status",
                    managementApiBaseAddress, subscriptionId, hostedServiceName, slot);

            var request = createManagementApiRequest(managementApiUri, certificateThumbprint, "POST");

            string xmlToSuspendDeployment = "<?xml version='1.0' encoding='utf-8'?><UpdateDeploymentStatus xmlns='http://schemas.microsoft.com/windowsazure'><Status>Suspended</Status></UpdateDeploymentStatus>";

            // The character count equals the byte count only because the body is ASCII and
            // StreamWriter writes UTF-8 without a byte order mark. This replaces the zero length
            // set by createManagementApiRequest.
            request.ContentLength = xmlToSuspendDeployment.Length;
            request.ContentType = "application/xml";

            // Disposing the writer flushes and closes the request stream, and that has to happen
            // before GetResponse sends the request.
            using (var stream = request.GetRequestStream())
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(xmlToSuspendDeployment);
            }
            
            using (var response = getResponse(request))
            {
                // The value of this header is used as the operation ID that
                // waitForOperationToComplete polls.
                return response.Headers["x-ms-request-id"];
            }
        }

        private void deleteHostedServiceDeployment(string subscriptionId, string certificateThumbprint, string hostedServiceName, string slot)
        {
            var managementApiUri =
                String.Format(
                    "{0}/{1}/services/hostedservices/{2}/deploymentslots/{3}",
                    managementApiBaseAddress, subscriptionId, hostedServiceName, slot);
            var request = createManagementApiRequest(managementApiUri, certificateThumbprint, "DELETE");
            // The body is not needed; closing the response releases the connection.
            getResponse(request).Close();
        }

        /// <summary>
        /// Sleeps three seconds between checks for as long as the status is InProgress, with no cap
        /// on the number of attempts. Any other status ends the loop, and a Failed one throws from
        /// inside getOperationStatus first.
        /// </summary>
        private void waitForOperationToComplete(string subscriptionId, string certificateThumbprint, string operationId)
        {
            var operation = getOperationStatus(subscriptionId, certificateThumbprint, operationId);
            while (operation.Status == OperationStatus.InProgress)
            {
                Thread.Sleep(new TimeSpan(0, 0, 3));
                operation = getOperationStatus(subscriptionId, certificateThumbprint, operationId);
            }
            Trace.WriteLine(String.Format("Operation {0} has completed with a status of {1}.", operationId, operation.Status));
        }

        private HostedService getHostedServiceProperties(string serviceUrl, string certificateThumbprint)
        {
            // embed-detail=true asks for the deployments to be included in the response, and the
            // properties mapper reads them from it.
            var request = createManagementApiRequest(serviceUrl + "?embed-detail=true", certificateThumbprint, "GET");
            var response = getResponse(request);
            var responseAsXml = loadResponseStreamIntoXml(response);
            var hostedServicePropertiesResponseMapper = new HostedServicePropertiesResponseMapper();
            var hostedService = hostedServicePropertiesResponseMapper.MapToEntity(responseAsXml);
            return hostedService;
        }

        private static HttpWebRequest createManagementApiRequest(string targetAddress, string certificateThumbprint, string httpMethod)
        {
            var request = (HttpWebRequest)HttpWebRequest.Create(targetAddress);
            // Every request carries this API version header.
            request.Headers.Add("x-ms-version", "2010-04-01");
            request.Method = httpMethod;
            // Zero fits the bodiless GET and DELETE requests; the suspend call overwrites it
            // before writing its body.
            request.ContentLength = 0;
            request.ClientCertificates.Add(getCertificateFromLocalStore(certificateThumbprint));
            return request;
        }

        /// <summary>
        /// X509Store() with no arguments opens the current user's My store. The thumbprint
        /// comparison is exact and case-sensitive, so the value passed in must match the
        /// certificate's Thumbprint string exactly, with uppercase hex and no spaces.
        /// </summary>
        private static X509Certificate getCertificateFromLocalStore(string certificateThumbprint)
        {
            X509Store x509Store = new X509Store();
            x509Store.Open(OpenFlags.ReadOnly);

            var certsMatchingThePassedThumbprint = x509Store.Certificates.Cast<X509Certificate2>().Where(cert => cert.Thumbprint == certificateThumbprint);

            // If several certificates match, the first is used; if none match, an
            // ArgumentException is thrown.
            if (certsMatchingThePassedThumbprint.Any())
            {
                var cert = certsMatchingThePassedThumbprint.First();
                return cert;
            }

            throw new ArgumentException("Could not locate the Certificate in your Local My Certificate store with the thumbprint provided.");            
        }

        private XDocument loadResponseStreamIntoXml(HttpWebResponse response)
        {
            // XDocument.Load reads the whole stream before it returns, so the document stays
            // usable after the stream is disposed.
            using (Stream responseStream = response.GetResponseStream())
            {
                var responseAsXml = XDocument.Load(new StreamReader(responseStream));
                return responseAsXml;
            }
        }

        /// <summary>
        /// Calls GetResponse directly instead of going through getResponse, so a 403 here surfaces
        /// as a plain WebException. The mapper throws a WebException when the operation's status is
        /// Failed.
        /// </summary>
        private HostedServiceOperationStatus getOperationStatus(string subscriptionId, string certificateThumbprint, string operationId)
        {
            var managementApiUri = String.Format("{0}/{1}/operations/{2}",
                managementApiBaseAddress, subscriptionId, operationId);
            var request = createManagementApiRequest(managementApiUri, certificateThumbprint, "GET");
            var response = (HttpWebResponse)request.GetResponse();
            var responseAsXml = loadResponseStreamIntoXml(response);
            var responseMapper = new OperationStatusResponseMapper();
            var operationStatus = responseMapper.MapToEntity(responseAsXml);
            return operationStatus;
        }

        /// <summary>
        /// Turns 403 Forbidden into a SecurityException. Any other WebException, including one with
        /// no response such as a connection failure, is rethrown unchanged with its original stack
        /// trace.
        /// </summary>
        private HttpWebResponse getResponse(HttpWebRequest request)
        {
            try
            {
                var response = (HttpWebResponse)request.GetResponse();
                return response;
            }
            catch (WebException we)
            {
                var errorResponse = we.Response as HttpWebResponse;
                if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.Forbidden)
                {
                    //permission denied
                    throw new SecurityException("Access to the management API was forbidden. Please check your subscriptionID and Thumbprint are correct.");
                }

                throw;
            }
        }
    }
}
