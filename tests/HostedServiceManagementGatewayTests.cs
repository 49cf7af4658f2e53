using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace IxmeTec.Cloud.Monitoring.HostedServices.Tests
{
    public class HostedServiceManagementGatewayTests
    {
        [Fact]
        public void ListingGivesEveryServiceWithItsDeployments()
        {
            using (var standIn = new ManagementApiStandIn())
            {
                var hostedServices = standIn.Gateway.GetHostedServicesForSubscription(standIn.SubscriptionId, standIn.Thumbprint).ToList();

                Assert.Equal(new[] { "orders-web", "reports-worker" }, hostedServices.Select(service => service.ServiceName));
                Assert.Equal(new[]
                    {
                        "orders-web, orders 1.4 (Running on Production)",
                        "orders-web, orders 1.5 preview (Suspended on Staging)",
                        "reports-worker, reports 2.0 (Running on Production)"
                    },
                    hostedServices.SelectMany(service => service.Deployments).Select(deployment => deployment.ToString()));
                Assert.Equal(new Uri("http://orders-web.example.net/"), hostedServices[0].Deployments.First().Url);
                Assert.Null(hostedServices[0].Deployments.Last().Url);
            }
        }

        [Fact]
        public void KillingARunningDeploymentSuspendsAndDeletesIt()
        {
            using (var standIn = new ManagementApiStandIn())
            {
                standIn.Gateway.KillHostedServiceDeployment(standIn.SubscriptionId, standIn.Thumbprint, "reports-worker", "Production");

                var hostedServices = standIn.Gateway.GetHostedServicesForSubscription(standIn.SubscriptionId, standIn.Thumbprint);
                Assert.Empty(hostedServices.Single(service => service.ServiceName == "reports-worker").Deployments);
            }
        }

        [Fact]
        public void KillingASuspendedDeploymentThrowsTheFailedOperationAndDeletesNothing()
        {
            using (var standIn = new ManagementApiStandIn())
            {
                var exception = Assert.Throws<WebException>(() =>
                    standIn.Gateway.KillHostedServiceDeployment(standIn.SubscriptionId, standIn.Thumbprint, "orders-web", "Staging"));

                Assert.Contains("ConflictError", exception.Message);
                var hostedServices = standIn.Gateway.GetHostedServicesForSubscription(standIn.SubscriptionId, standIn.Thumbprint);
                Assert.Contains(hostedServices.SelectMany(service => service.Deployments),
                    deployment => deployment.ToString() == "orders-web, orders 1.5 preview (Suspended on Staging)");
            }
        }

        [Fact]
        public void AnUnknownThumbprintOrSubscriptionIsRefused()
        {
            // Nothing listens on port 1, so only a failure before any request gives ArgumentException.
            var gatewayWithoutServer = new HostedServiceManagementGateway("https://127.0.0.1:1");
            Assert.Throws<ArgumentException>(() =>
                gatewayWithoutServer.KillHostedServiceDeployment("subscription", "0000000000000000000000000000000000000000", "orders-web", "Production"));

            using (var standIn = new ManagementApiStandIn())
            {
                Assert.Throws<SecurityException>(() =>
                    standIn.Gateway.GetHostedServicesForSubscription("00000000-0000-0000-0000-000000000000", standIn.Thumbprint));
            }
        }
    }

    /// <summary>
    /// Starts the management API stand-in (stubs/ManagementApi) on a free loopback port with its
    /// shipped data, and trusts only the server certificate that it made.
    /// </summary>
    public class ManagementApiStandIn : IDisposable
    {
        private readonly Process process;

        public ManagementApiStandIn()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var baseAddress = String.Format("https://127.0.0.1:{0}", ((IPEndPoint)listener.LocalEndpoint).Port);
            listener.Stop();

            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ManagementApi.dll"));
            startInfo.ArgumentList.Add("--urls");
            startInfo.ArgumentList.Add(baseAddress);
            process = Process.Start(startInfo);

            string serverCertificatePath = null;
            while (serverCertificatePath == null)
            {
                var line = process.StandardOutput.ReadLine();
                if (line == null)
                {
                    throw new InvalidOperationException("The management API stand-in stopped before it was ready.");
                }
                // A line that does not match keeps the value read earlier.
                SubscriptionId = line.StartsWith("Subscription: ") ? line.Substring("Subscription: ".Length) : SubscriptionId;
                Thumbprint = line.StartsWith("Thumbprint: ") ? line.Substring("Thumbprint: ".Length) : Thumbprint;
                serverCertificatePath = line.StartsWith("Server certificate: ") ? line.Substring("Server certificate: ".Length) : null;
            }

            var serverThumbprint = X509Certificate2.CreateFromPem(File.ReadAllText(serverCertificatePath)).Thumbprint;
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, certificate, chain, errors) => certificate != null && certificate.GetCertHashString() == serverThumbprint;
            Gateway = new HostedServiceManagementGateway(baseAddress);
        }

        public HostedServiceManagementGateway Gateway { get; private set; }

        public string SubscriptionId { get; private set; }

        public string Thumbprint { get; private set; }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree started through dotnet, so nothing is left
            // running after the test.
            process.Kill(true);
            process.WaitForExit();
        }
    }
}
