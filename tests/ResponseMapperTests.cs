/*
 * Feeds hand-built response XML straight to the three response mappers, with no server involved.
 * The tests check that the list keeps its order, that base64 labels are decoded, that a missing
 * deployment Url stays null, and that a failed operation throws.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using IxmeTec.Cloud.Monitoring.HostedServices.ResponseToEntityMappers;
using Xunit;

namespace IxmeTec.Cloud.Monitoring.HostedServices.Tests
{
    public class ResponseMapperTests
    {
        /// <summary>
        /// Setting xmlns on each root element puts every child into this namespace as well, so the
        /// mappers' namespaced lookups find them.
        /// </summary>
        private const string AzureNamespace = "http://schemas.microsoft.com/windowsazure";

        [Fact]
        public void ListMapperReturnsEachServiceUrlInOrderAndNoneForAnEmptySubscription()
        {
            var responseXml = XDocument.Parse(String.Format(
                "<HostedServices xmlns='{0}'>" +
                "<HostedService><Url>https://host/sub/services/hostedservices/a</Url><ServiceName>a</ServiceName></HostedService>" +
                "<HostedService><Url>https://host/sub/services/hostedservices/b</Url><ServiceName>b</ServiceName></HostedService>" +
                "</HostedServices>", AzureNamespace));
            var emptyXml = XDocument.Parse(String.Format("<HostedServices xmlns='{0}' />", AzureNamespace));
            var mapper = new HostedServiceListResponseMapper();

            Assert.Equal(new[] { "https://host/sub/services/hostedservices/a", "https://host/sub/services/hostedservices/b" },
                mapper.MapToEntity(responseXml));
            // A subscription without services must give an empty sequence, not null and not an
            // exception.
            Assert.Empty(mapper.MapToEntity(emptyXml));
        }

        [Fact]
        public void PropertiesMapperDecodesLabelsAndLeavesAMissingUrlNull()
        {
            var responseXml = XDocument.Parse(String.Format(
                "<HostedService xmlns='{0}'><Url>https://host/sub/services/hostedservices/svc</Url><ServiceName>svc</ServiceName>" +
                "<Deployments>" +
                "<Deployment><DeploymentSlot>Production</DeploymentSlot><Label>{1}</Label><Status>Running</Status><Url>http://svc.example/</Url></Deployment>" +
                "<Deployment><DeploymentSlot>Staging</DeploymentSlot><Label>{2}</Label><Status>Suspended</Status></Deployment>" +
                "</Deployments></HostedService>", AzureNamespace,
                Convert.ToBase64String(Encoding.UTF8.GetBytes("v1")),
                Convert.ToBase64String(Encoding.UTF8.GetBytes("v2 café"))));

            var hostedService = new HostedServicePropertiesResponseMapper().MapToEntity(responseXml);
            var deployments = hostedService.Deployments.ToList();

            Assert.Equal("svc", hostedService.ServiceName);
            Assert.Equal(new Uri("http://svc.example/"), deployments[0].Url);
            Assert.Null(deployments[1].Url);
            // A deployment prints as "service, label (status on slot)". Here that is "svc", the
            // decoded "v1", Running and Production.
            Assert.Equal("svc, v1 (Running on Production)", deployments[0].ToString());
            Assert.Equal("svc, v2 café (Suspended on Staging)", deployments[1].ToString());
        }

        [Fact]
        public void OperationMapperReturnsASucceededOperationAndThrowsForAFailedOne()
        {
            var succeededXml = XDocument.Parse(String.Format(
                "<Operation xmlns='{0}'><ID>op-1</ID><Status>Succeeded</Status></Operation>", AzureNamespace));
            var failedXml = XDocument.Parse(String.Format(
                "<Operation xmlns='{0}'><ID>op-2</ID><Status>Failed</Status>" +
                "<Error><Code>Conflict</Code><Message>Already suspended.</Message></Error></Operation>", AzureNamespace));
            var mapper = new OperationStatusResponseMapper();

            var operation = mapper.MapToEntity(succeededXml);
            // The message of a failed operation must carry its ID, its error code and its error
            // message, all three checked below.
            var exception = Assert.Throws<WebException>(() => mapper.MapToEntity(failedXml));

            Assert.Equal(OperationStatus.Succeeded, operation.Status);
            Assert.Contains("op-2", exception.Message);
            Assert.Contains("Conflict", exception.Message);
            Assert.Contains("Already suspended.", exception.Message);
        }
    }
}
