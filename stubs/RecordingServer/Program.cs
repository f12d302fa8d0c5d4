// Stand-in for the recording server, which is not part of this project: only the calls the
// registration custom action makes, over HTTPS with a self-signed certificate made at start.
// Accepts the user and password of its configuration (--User, --Password); keeps all in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using RSA key = RSA.Create(2048);
X509Certificate2 certificate = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
WebApplication app = builder.Build();

ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();
ConcurrentDictionary<int, Machine> machines = new ConcurrentDictionary<int, Machine>();
int lastId = 0;

app.MapGet("api/checkonline", () => Results.Ok());

app.MapPost("api/logon", (Logon logon) =>
{
    if (logon.username != app.Configuration["User"] || logon.password != app.Configuration["Password"])
    {
        return Results.Unauthorized();
    }
    string jwt = NewToken();
    tokens[jwt] = true;
    return Results.Ok(new { jwt });
});

app.MapPost("api/registermachine", (HttpRequest request, Machine machine) =>
{
    string authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || !tokens.ContainsKey(authorization.Substring("Bearer ".Length)))
    {
        return Results.Unauthorized();
    }
    Machine registered = machine with { ID = Interlocked.Increment(ref lastId), RefreshToken = NewToken() };
    machines[registered.ID] = registered;
    return Results.Ok(registered);
});

app.Start();
Console.WriteLine("Thumbprint: " + certificate.Thumbprint);
app.WaitForShutdown();

static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

record Logon(string username, string password);

record Machine(int ID, string Name, bool IsTemplate, string RefreshToken);
