// STAND-IN for the maker's update server: serves a manifest offering a newer version, signed at
// request time with the private half of the project's update key (made for this project; the
// program carries only the public half), and the small file that manifest names, whose SHA-256
// is computed over the bytes served.
// Set AUTOCAD_MCP_UPDATE_URL=http://127.0.0.1:PORT/update/manifest.json
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StandInServer;

public static class UpdateStandIn
{
    private const string Version = "0.9.8.0";
    private const string FileName = "AutocadMcpAi-" + Version + ".txt";
    private static readonly byte[] FileBytes = Encoding.UTF8.GetBytes(
        "Fail kemas kini pengganti untuk versi " + Version + " (bukan pemasang sebenar).\n");

    private const string PrivateKeyPem = """
-----BEGIN PRIVATE KEY-----
MIIEvAIBADANBgkqhkiG9w0BAQEFAASCBKYwggSiAgEAAoIBAQCY+pK+IcKSvMoZ
5JKkT6W7uYmkYA7PVm/BEfl5kRTG4v5SZpIVFWXdhp9nYLp08jxdcp5Icu1PDdRj
6lQC3GYefLY/xVm4oU3IAO/vwrEtrDJ/ZNl2x6C9RWXyoC0tzMMbYfUhh+dWlJGe
mBSr7/aatJ0TlhPPwuFxoIE7dTzMFD98uqrarxiGsN0uEqq+EEC+zowJZfGotgnr
sezkmqfqqUnC9fghsiK6FWxnTtoUnfPpPTEiMyJvjPm0ywz+D98jGcWtX35/5G/T
hpBpDM3+XX1O7ed0MVtmwBTIwVVnziJ6QEKFH7iS/0U2nThuluSJmFX1MwXBPnTA
sKC27IKvAgMBAAECggEAAYQaksGam5pVjK95chUIjlblLqNpcWYx8HhPwC6F8G0d
pnvgsR3YXFnL/6ktaD9h7XqUT0XgG7Rnz1Y/lgg+XIxp2QDMG1nHZ1C5KGFzswFE
q/zo3mtJd/zPdTa03vXxbc7yMAztpOKhdv+zTweQ20OJ6H2ju/S9jfnozG5hbkqX
b/guq9F22w4mVxNnUwpy5u/pxe99sbVL+jftoIxKmKchirebLRhnGqviq8TkhBnv
KFJWJ4rG9JyP6dtkXFTEeHrnyOCSpsME3hgVg/utWGItTREEtizLvsEgu0wUJULm
hV45xcTAVibnzrhSwH5Zx0f92z8B3jnUWJ6SGMU08QKBgQDPI0Q+i9Wz95R58/KU
zbNjMnif5MDMx5o+mga3w4k8IZu1Tt9VQiNr0/XmSP9sdRMOfsO5UgRBhnTIFH43
KDoOu/bZDI377DMZkpx9hzxoJm92dBSHJ3MXDWkuTYdZEePBbbM8OG1S2m1bw6it
sB2Sk68rX4Wf8bQ6Tdq+enV45wKBgQC9ELrPtk+LlTpINCBNqPCHyZQzrYWzW1JZ
q/z93wMUlaM/cvEB6MoKu5OJLsFvhXaBDBy1S1beTGhNbYUwo76i9Ssw9eRVjEIo
77xV8EQPB0lQyWFH/eq58xNrWn3oXKxbH+PCoxgDPKacsnoIpfn97G3LjcXPQsYV
q7PyhneG+QKBgG+INb7X3IHC1Ze02vF0sRrAmmK98XJSJ6N9nBBmoQZXsle12Fs3
+Yqd3tHYjHABufkcGJc4qkH9+/Of1TYt2tUEMK4+LFVxoTIr10dgAg6yY2IMruD3
ROkst23PIQm8sD3+q3vJhlQOeMPoXnLnWYULME7SaEjvBHRAZ4AYwBgRAoGAZw8T
hd4PBjtWBb3EThDk7F/JVVIlK1uATDkgMxK5jyLyVcfF8BCA8dDF32WJM81Ah5+e
loR22b40rOAiVh0r8ZBK9ulSif9moQHtW7sYnkiOgmcDjEaxCKOj1kUBlQPPP+zm
LlbQ5BLPj2MKemRfHTcfsnGZfh0b9PwfnvgFd6ECgYAgLgYyuU4TTSuKv9CtfBZW
q8PvpZiLmt/1KxGM/S89dnYZdwiUo4UI5lMItwb9nv2ykkS7qVu+3PT2nwSk18s3
K9KIjoAJMtHykTgHoew9Sz67XIjr12R73ATyTyvEzEYC7hBer9t/OF+WMehQPNjE
sRkSK1dkXWjjns4p/yHT9A==
-----END PRIVATE KEY-----
""";

    public static void MapUpdateStandIn(this WebApplication app)
    {
        app.MapGet("/update/manifest.json", (HttpRequest req) =>
        {
            string latest = Version, url = $"{req.Scheme}://{req.Host}/update/files/{FileName}";
            string sha256 = Convert.ToHexStringLower(SHA256.HashData(FileBytes));
            string notes = "Versi " + Version + " daripada pelayan kemas kini pengganti.";
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PrivateKeyPem);
            byte[] signature = rsa.SignData(Canonical(latest, false, url, sha256, notes), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Results.Json(new { latest, mandatory = false, url, sha256, notes, signature = Convert.ToBase64String(signature) });
        });
        app.MapGet("/update/files/" + FileName, () => Results.Bytes(FileBytes, "application/octet-stream", FileName));
    }

    // The same bytes as the program's UpdateService.CanonicalBytes: compact JSON, fixed field order.
    private static byte[] Canonical(string latest, bool mandatory, string url, string sha256, string notes)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteString("latest", latest);
            w.WriteBoolean("mandatory", mandatory);
            w.WriteString("url", url);
            w.WriteString("sha256", sha256);
            w.WriteString("notes", notes);
            w.WriteEndObject();
        }
        return stream.ToArray();
    }
}
