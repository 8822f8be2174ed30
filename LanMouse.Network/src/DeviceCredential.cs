using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LanMouse.Network;

/// <summary>
/// Each device's TLS identity: a self-signed certificate whose subject names the device id, kept
/// in the data directory. Pairing pins its fingerprint, so a new certificate shows as a changed
/// identity.
/// </summary>
public static class DeviceCredential
{
    private const string Prefix = "CN=LanMousePlus-";

    public static X509Certificate2 LoadOrCreate(string directory, Guid deviceId)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "device.pfx");
        if (File.Exists(path))
        {
            try
            {
                X509Certificate2 saved = Load(File.ReadAllBytes(path));
                // A certificate of another device id (settings were reset) is replaced.
                if (Matches(saved, deviceId) && saved.HasPrivateKey) return saved;
                saved.Dispose();
            }
            catch (CryptographicException) { }
        }
        byte[] pfx = Create(deviceId);
        File.WriteAllBytes(path + ".tmp", pfx);
        File.Move(path + ".tmp", path, true);
        // Reloaded from the PFX bytes, as Windows' TLS needs a key imported with the certificate.
        return Load(pfx);
    }

    /// <summary>
    /// Builds the self-signed certificate and its PKCS#12 file in DER by hand: Mono has neither
    /// CertificateRequest nor a way to attach a key to a certificate, but reads a standard PFX
    /// (3DES-shrouded key, SHA-1 MAC, empty password) as Windows does.
    /// </summary>
    private static byte[] Create(Guid deviceId)
    {
        using RSACryptoServiceProvider rsa = new(2048);
        RSAParameters key = rsa.ExportParameters(true);
        byte[] rsaOid = [0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01], nul = [0x05, 0x00];
        byte[] algorithm = Der(0x30, [0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x0B], nul);
        byte[] name = Der(0x30, Der(0x31, Der(0x30, [0x06, 0x03, 0x55, 0x04, 0x03], Der(0x0C, Encoding.UTF8.GetBytes(Prefix[3..] + deviceId.ToString("N"))))));
        byte[] serial = Guid.NewGuid().ToByteArray();
        serial[0] &= 0x7F;
        DateTime now = DateTime.UtcNow;
        byte[] tbs = Der(0x30,
            Der(0xA0, Der(0x02, [2])),
            Der(0x02, serial),
            algorithm,
            name,
            Der(0x30, Time(now.AddDays(-1)), Time(now.AddYears(30))),
            name,
            Der(0x30, Der(0x30, rsaOid, nul), Der(0x03, [0], Der(0x30, Integer(key.Modulus!), Integer(key.Exponent!)))));
        byte[] certificate = Der(0x30, tbs, algorithm, Der(0x03, [0], rsa.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));

        byte[] privateKey = Der(0x30, Der(0x02, [0]), Der(0x30, rsaOid, nul), Der(0x04, Der(0x30, Der(0x02, [0]),
            Integer(key.Modulus!), Integer(key.Exponent!), Integer(key.D!), Integer(key.P!), Integer(key.Q!),
            Integer(key.DP!), Integer(key.DQ!), Integer(key.InverseQ!))));
        byte[] salt = RandomBytes(8), macSalt = RandomBytes(8);
        byte[] iterations = Der(0x02, [0x08, 0x00]);
        using TripleDES des = TripleDES.Create();
        byte[] shrouded = des.CreateEncryptor(Derive(1, salt, 24), Derive(2, salt, 8)).TransformFinalBlock(privateKey, 0, privateKey.Length);
        // Both bags carry the same local key id, which is how Windows pairs the key with the certificate.
        byte[] attributes = Der(0x31, Der(0x30, [0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x09, 0x15], Der(0x31, Der(0x04, [1, 0, 0, 0]))));
        byte[] certificateBag = Der(0x30, [0x06, 0x0B, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x0C, 0x0A, 0x01, 0x03],
            Der(0xA0, Der(0x30, [0x06, 0x0A, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x09, 0x16, 0x01], Der(0xA0, Der(0x04, certificate)))), attributes);
        byte[] keyBag = Der(0x30, [0x06, 0x0B, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x0C, 0x0A, 0x01, 0x02],
            Der(0xA0, Der(0x30, Der(0x30, [0x06, 0x0A, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x0C, 0x01, 0x03], Der(0x30, Der(0x04, salt), iterations)),
                Der(0x04, shrouded))), attributes);
        byte[] data = [0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x07, 0x01];
        byte[] safe = Der(0x30, Der(0x30, data, Der(0xA0, Der(0x04, Der(0x30, certificateBag)))), Der(0x30, data, Der(0xA0, Der(0x04, Der(0x30, keyBag)))));
        using HMACSHA1 mac = new(Derive(3, macSalt, 20));
        return Der(0x30, Der(0x02, [3]), Der(0x30, data, Der(0xA0, Der(0x04, safe))),
            Der(0x30, Der(0x30, Der(0x30, [0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A], nul), Der(0x04, mac.ComputeHash(safe))), Der(0x04, macSalt), iterations));
    }

    /// <summary>
    /// The PKCS#12 key derivation (RFC 7292 B.2) with SHA-1, 2048 rounds and the empty password,
    /// which is the BMPString terminator alone.
    /// </summary>
    private static byte[] Derive(byte purpose, byte[] salt, int length)
    {
        byte[] input = [.. Enumerable.Range(0, 64).Select(i => salt[i % salt.Length]), .. new byte[64]];
        List<byte> output = [];
        using SHA1 sha = SHA1.Create();
        while (output.Count < length)
        {
            byte[] block = sha.ComputeHash([.. Enumerable.Repeat(purpose, 64), .. input]);
            for (int round = 1; round < 2048; round++) block = sha.ComputeHash(block);
            output.AddRange(block);
            // Each 64-byte part of the input becomes (part + B + 1) mod 2^512, B being the block repeated.
            for (int part = 0; part < input.Length; part += 64)
                for (int i = 63, carry = 1; i >= 0; i--)
                {
                    carry += input[part + i] + block[i % block.Length];
                    input[part + i] = (byte)carry;
                    carry >>= 8;
                }
        }
        return [.. output.Take(length)];
    }

    private static byte[] RandomBytes(int count)
    {
        byte[] bytes = new byte[count];
        using RandomNumberGenerator random = RandomNumberGenerator.Create();
        random.GetBytes(bytes);
        return bytes;
    }

    private static byte[] Time(DateTime utc) => utc.Year < 2050
        ? Der(0x17, Encoding.ASCII.GetBytes(utc.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"))
        : Der(0x18, Encoding.ASCII.GetBytes(utc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"));

    /// <summary>A positive DER INTEGER from big-endian bytes: no redundant leading zero, one added before a high bit.</summary>
    private static byte[] Integer(byte[] value)
    {
        byte[] trimmed = [.. value.SkipWhile(b => b == 0)];
        return Der(0x02, trimmed.Length == 0 || trimmed[0] >= 0x80 ? [0, .. trimmed] : trimmed);
    }

    /// <summary>One DER element: tag, definite length, then the parts.</summary>
    private static byte[] Der(byte tag, params byte[][] parts)
    {
        int length = parts.Sum(p => p.Length);
        List<byte> result = [tag];
        if (length < 128) result.Add((byte)length);
        else
        {
            byte[] size = [.. BitConverter.GetBytes(length).Reverse().SkipWhile(b => b == 0)];
            result.Add((byte)(0x80 | size.Length));
            result.AddRange(size);
        }
        foreach (byte[] part in parts) result.AddRange(part);
        return [.. result];
    }

    private static X509Certificate2 Load(byte[] pfx) => new(pfx, (string?)null, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);

    /// <summary>A well-formed device certificate: self-issued and naming a device id.</summary>
    public static bool Matches(X509Certificate? certificate) => DeviceId(certificate) is not null;

    public static bool Matches(X509Certificate? certificate, Guid deviceId) =>
        deviceId != Guid.Empty && DeviceId(certificate) == deviceId;

    /// <summary>SHA-256 of the certificate's DER bytes as upper-case hex; empty for none.</summary>
    public static string Fingerprint(X509Certificate? certificate) =>
        certificate is null ? "" : Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));

    private static Guid? DeviceId(X509Certificate? certificate)
    {
        if (certificate is null || certificate.Subject != certificate.Issuer || !certificate.Subject.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        return Guid.TryParseExact(certificate.Subject.Substring(Prefix.Length), "N", out Guid id) && id != Guid.Empty ? id : null;
    }
}
