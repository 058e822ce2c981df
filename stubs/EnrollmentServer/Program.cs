// Stand-in for the Obrotro cloud enrollment API that EnrollMachine.exe posts its enroll request to.
// Settings (command line): --urls, --Kestrel:Certificates:Default:Path/KeyPath, CustomerId, SiteAddress,
// ListOfDDCs (comma separated). A request whose "Authorization: EnrollmentToken <jwt>" header is missing,
// or whose token's customer_id is not CustomerId, gets 401; else the site of that customer.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

var app = WebApplication.Create(args);

app.MapPost("/{**path}", (HttpRequest request, IConfiguration settings) =>
{
    const string scheme = "EnrollmentToken ";
    var authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith(scheme))
    {
        return Results.Json(new { errorType = "Unauthorized", errorMessage = "The enrollment token is missing." }, statusCode: 401);
    }

    var payload = JsonDocument.Parse(WebEncoders.Base64UrlDecode(authorization[scheme.Length..].Split('.')[1])).RootElement;
    var customerId = payload.TryGetProperty("customer_id", out var claim) ? claim.GetString() : null;
    if (customerId != settings["CustomerId"])
    {
        return Results.Json(new { errorType = "Unauthorized", errorMessage = $"The token is not one of customer {settings["CustomerId"]}." }, statusCode: 401);
    }

    return Results.Ok(new
    {
        siteAddress = settings["SiteAddress"],
        virtualSiteId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(customerId!))),
        listOfDDCs = (settings["ListOfDDCs"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries),
    });
});

app.Run();
