// Stand-in for the kiosk's API server (catalog, logo, scripts, telemetry), which cannot be had here.
// Serves ./data over HTTPS on localhost with a fresh self-signed certificate written out as PEM.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

var port = int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("CATALOG_PORT") ?? "5443");
var pemPath = Path.GetFullPath(Environment.GetEnvironmentVariable("CATALOG_CERT_PEM")
    ?? Path.Combine(AppContext.BaseDirectory, "catalog-server.pem"));

using var rsa = RSA.Create(2048);
var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddDnsName("localhost");
san.AddIpAddress(IPAddress.Loopback);
request.CertificateExtensions.Add(san.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
// SslStream on Windows cannot use the ephemeral key; a PFX round trip fixes that (Linux works either way).
var cert = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
File.WriteAllText(pemPath, created.ExportCertificatePem());
Console.WriteLine($"Certificate written to {pemPath} — clients trust it with SSL_CERT_FILE={pemPath}");

var builder = WebApplication.CreateBuilder();
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, l => l.UseHttps(cert)));
var app = builder.Build();

var types = new FileExtensionContentTypeProvider();
types.Mappings[".ps1"] = "text/plain";
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(app.Environment.ContentRootPath, "data")),
    ContentTypeProvider = types,
});

app.MapPost("/telemetry", async (HttpRequest http) =>
{
    if (string.IsNullOrEmpty(http.Headers["X-Kiosk-Token"]))
    {
        return Results.Unauthorized();
    }
    using var reader = new StreamReader(http.Body);
    app.Logger.LogInformation("Telemetry: {Body}", await reader.ReadToEndAsync());
    return Results.Accepted();
});

app.Run();
