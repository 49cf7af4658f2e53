// A plain stand-in for the classic cloud service management API, so that the library, its tests and
// its example run here. It holds only what HostedServiceManagementGateway calls, answers from the
// subscriptions in subscriptions.xml kept in memory, and is not the real service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Hosting;

// Answers the gateway's hosted-service listing, properties, status-change, operation-polling and
// deletion routes from the XML loaded at start. It changes those elements in place, so later reads
// see earlier changes until the process ends. A status change only records an Operation, and the
// change is applied when that operation is polled.
XNamespace azureNamespace = "http://schemas.microsoft.com/windowsazure";
var subscriptions = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "subscriptions.xml")).Root;
var operations = new Dictionary<string, Operation>();

// Stands in for making a management certificate and uploading it to the subscriptions.
var managementCertificate = getOrCreateManagementCertificate();
var serverCertificate = createServerCertificate();
var serverCertificatePath = Path.Combine(Path.GetTempPath(), "management-api-stand-in.pem");
File.WriteAllText(serverCertificatePath, serverCertificate.ExportCertificatePem());

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
{
    https.ServerCertificate = serverCertificate;
    https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
    https.AllowAnyClientCertificate();
}));
var app = builder.Build();

// An unknown subscription, or a client certificate that is not its management certificate, is forbidden.
app.Use(async (context, next) =>
{
    // The real service answers 400 to a request that lacks an x-ms-version header, but this check
    // never looks at that header.
    var clientCertificate = context.Connection.ClientCertificate;
    if (findSubscription(context.Request.Path.Value.Split('/')[1]) == null
        || clientCertificate == null || clientCertificate.Thumbprint != managementCertificate.Thumbprint)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return;
    }
    await next();
});

app.MapGet("/{subscription}/services/hostedservices", (HttpRequest request, string subscription) =>
    xmlResult(new XElement(azureNamespace + "HostedServices",
        findSubscription(subscription).Elements("HostedService").Select(service => new XElement(azureNamespace + "HostedService",
            new XElement(azureNamespace + "Url", serviceUrl(request, subscription, service)),
            new XElement(azureNamespace + "ServiceName", (string)service.Attribute("Name")))))));

app.MapGet("/{subscription}/services/hostedservices/{name}", (HttpRequest request, string subscription, string name) =>
{
    var service = findService(subscription, name);
    if (service == null)
    {
        return Results.NotFound();
    }
    return xmlResult(new XElement(azureNamespace + "HostedService",
        new XElement(azureNamespace + "Url", serviceUrl(request, subscription, service)),
        new XElement(azureNamespace + "ServiceName", (string)service.Attribute("Name")),
        new XElement(azureNamespace + "Deployments", service.Elements("Deployment").Select(deployment => new XElement(azureNamespace + "Deployment",
            new XElement(azureNamespace + "DeploymentSlot", (string)deployment.Attribute("Slot")),
            new XElement(azureNamespace + "Label", Convert.ToBase64String(Encoding.UTF8.GetBytes((string)deployment.Attribute("Label")))),
            new XElement(azureNamespace + "Status", (string)deployment.Attribute("Status")),
            deployment.Attribute("Url") == null ? null : new XElement(azureNamespace + "Url", (string)deployment.Attribute("Url")))))));
});

// The real Update Deployment Status call is addressed with the query ?comp=status, but this route
// matches whatever query the request carries.
app.MapPost("/{subscription}/services/hostedservices/{name}/deploymentslots/{slot}", async (HttpRequest request, string subscription, string name, string slot) =>
{
    var deployment = findDeployment(subscription, name, slot);
    if (deployment == null)
    {
        return Results.NotFound();
    }
    var body = await XDocument.LoadAsync(request.Body, LoadOptions.None, request.HttpContext.RequestAborted);
    var operationId = Guid.NewGuid().ToString();
    operations[operationId] = new Operation { Deployment = deployment, RequestedStatus = body.Descendants(azureNamespace + "Status").First().Value };
    request.HttpContext.Response.Headers["x-ms-request-id"] = operationId;
    return Results.StatusCode(StatusCodes.Status202Accepted);
});

// An operation is InProgress when first read; the next read applies it, and it fails when the
// deployment already has the requested status.
app.MapGet("/{subscription}/operations/{id}", (string subscription, string id) =>
{
    Operation operation;
    if (!operations.TryGetValue(id, out operation))
    {
        return Results.NotFound();
    }
    if (operation.Status == null)
    {
        operation.Status = "InProgress";
    }
    else if (operation.Status == "InProgress" && (string)operation.Deployment.Attribute("Status") == operation.RequestedStatus)
    {
        operation.Status = "Failed";
    }
    else if (operation.Status == "InProgress")
    {
        operation.Deployment.SetAttributeValue("Status", operation.RequestedStatus);
        operation.Status = "Succeeded";
    }
    return xmlResult(new XElement(azureNamespace + "Operation",
        new XElement(azureNamespace + "ID", id),
        new XElement(azureNamespace + "Status", operation.Status),
        operation.Status != "Failed" ? null : new XElement(azureNamespace + "Error",
            new XElement(azureNamespace + "Code", "ConflictError"),
            new XElement(azureNamespace + "Message", String.Format("The deployment is already {0}.", operation.RequestedStatus)))));
});

// The real Delete Deployment is asynchronous and answers 202 with a request ID to poll, but this
// stub removes the element at once and answers 200.
app.MapDelete("/{subscription}/services/hostedservices/{name}/deploymentslots/{slot}", (string subscription, string name, string slot) =>
{
    var deployment = findDeployment(subscription, name, slot);
    if (deployment == null)
    {
        return Results.NotFound();
    }
    if ((string)deployment.Attribute("Status") == "Running")
    {
        return Results.Conflict();
    }
    deployment.Remove();
    return Results.Ok();
});

app.Start();
Console.WriteLine("Subscription: {0}", (string)subscriptions.Element("Subscription").Attribute("Id"));
Console.WriteLine("Thumbprint: {0}", managementCertificate.Thumbprint);
Console.WriteLine("Server certificate: {0}", serverCertificatePath);
app.WaitForShutdown();

XElement findSubscription(string subscriptionId)
{
    return subscriptions.Elements("Subscription").FirstOrDefault(subscription => (string)subscription.Attribute("Id") == subscriptionId);
}

XElement findService(string subscriptionId, string name)
{
    return findSubscription(subscriptionId).Elements("HostedService").FirstOrDefault(service => (string)service.Attribute("Name") == name);
}

XElement findDeployment(string subscriptionId, string name, string slot)
{
    var service = findService(subscriptionId, name);
    return service == null ? null : service.Elements("Deployment")
        .FirstOrDefault(deployment => String.Equals((string)deployment.Attribute("Slot"), slot, StringComparison.OrdinalIgnoreCase));
}

string serviceUrl(HttpRequest request, string subscriptionId, XElement service)
{
    return String.Format("{0}://{1}/{2}/services/hostedservices/{3}", request.Scheme, request.Host, subscriptionId, (string)service.Attribute("Name"));
}

IResult xmlResult(XElement element)
{
    return Results.Content(element.ToString(), "application/xml");
}

X509Certificate2 getOrCreateManagementCertificate()
{
    const string subject = "CN=Management API stand-in";
    using (var store = new X509Store())
    {
        store.Open(OpenFlags.ReadWrite);
        var certificates = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subject, false);
        if (certificates.Count > 0)
        {
            return certificates[0];
        }
        using (var key = RSA.Create(2048))
        {
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            store.Add(certificate);
            return certificate;
        }
    }
}

X509Certificate2 createServerCertificate()
{
    using (var key = RSA.Create(2048))
    {
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var alternativeNames = new SubjectAlternativeNameBuilder();
        alternativeNames.AddDnsName("localhost");
        alternativeNames.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(alternativeNames.Build());
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }
}

class Operation
{
    public XElement Deployment;
    public string RequestedStatus;
    public string Status;
}
