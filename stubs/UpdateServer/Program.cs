// Stands in for the update site that 004 downloads from (https://downloads.example/). It packs a
// release folder of 006 (ValheimWayfinder.dll, web/, RELEASE.json) under the top folder Wayfinder/
// as Wayfinder-Mod.zip and serves it with the update manifest whose size, hash and versions the
// updater checks. It listens on port 443 of the addresses the site's name resolves to (a hosts
// entry), with a certificate for that name that it makes on its first start.
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

const string Site = "downloads.example";
if (args.Length == 0) { Console.Error.WriteLine("usage: UpdateServer RELEASE_FOLDER [--cert FOLDER]"); return 2; }
string release = Path.GetFullPath(args[0]);
int certOption = Array.IndexOf(args, "--cert");
string certFolder = Path.GetFullPath(certOption > 0 && certOption + 1 < args.Length ? args[certOption + 1] : "update-server");

// The package: the release folder's DLL, RELEASE.json and web/ files under Wayfinder/. A folder
// without RELEASE.json is published with the DLL's version for both the mod and the local map.
string dll = Path.Combine(release, "ValheimWayfinder.dll");
string dllVersion = AssemblyName.GetAssemblyName(dll).Version!.ToString(3);
string releaseFile = Path.Combine(release, "RELEASE.json");
byte[] releaseJson = File.Exists(releaseFile) ? File.ReadAllBytes(releaseFile) : JsonSerializer.SerializeToUtf8Bytes(new { modVersion = dllVersion, siteVersion = dllVersion });
var versions = JsonDocument.Parse(releaseJson).RootElement;
var zipStream = new MemoryStream();
using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
{
    void Add(string name, byte[] bytes) { using var entry = zip.CreateEntry("Wayfinder/" + name).Open(); entry.Write(bytes); }
    Add("ValheimWayfinder.dll", File.ReadAllBytes(dll));
    Add("RELEASE.json", releaseJson);
    string web = Path.Combine(release, "web");
    if (Directory.Exists(web))
        foreach (string file in Directory.GetFiles(web, "*", SearchOption.AllDirectories).Order())
            Add("web/" + Path.GetRelativePath(web, file).Replace('\\', '/'), File.ReadAllBytes(file));
}
byte[] package = zipStream.ToArray();
byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new
{
    schemaVersion = 1,
    modVersion = versions.GetProperty("modVersion").GetString(),
    siteVersion = versions.GetProperty("siteVersion").GetString(),
    downloadUrl = "https://wayfinder.example/Wayfinder-Mod.zip",
    sha256 = Convert.ToHexStringLower(SHA256.HashData(package)),
    bytes = package.LongLength,
});

// The certificate for the site's name, self-signed, kept in the certificate folder: the .pfx for
// this server, the .crt for the trust store of the machine that runs the updater.
string pfx = Path.Combine(certFolder, Site + ".pfx");
if (!File.Exists(pfx))
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=" + Site, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder(); names.AddDnsName(Site);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    Directory.CreateDirectory(certFolder);
    File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx));
    File.WriteAllText(Path.Combine(certFolder, Site + ".crt"), made.ExportCertificatePem() + "\n");
}
var certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);

IPAddress[] addresses;
try { addresses = Dns.GetHostAddresses(Site); }
catch (Exception e) { Console.Error.WriteLine($"{Site} does not resolve ({e.Message}): add a hosts entry for it."); return 1; }
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => { foreach (var address in addresses) kestrel.Listen(address, 443, listen => listen.UseHttps(certificate)); });
var app = builder.Build();
app.MapGet("/update-manifest.json", () => Results.Bytes(manifest, "application/json"));
app.MapGet("/Wayfinder-Mod.zip", () => Results.Bytes(package, "application/zip"));
await app.StartAsync();
Console.WriteLine($"Serving https://{Site}/ on {string.Join(", ", addresses.Select(a => a.ToString()))}: mod {versions.GetProperty("modVersion")}, local map {versions.GetProperty("siteVersion")}, {package.Length} bytes; certificate {Path.Combine(certFolder, Site + ".crt")}");
await app.WaitForShutdownAsync();
return 0;
