// Stand-in for the SharpAESCrypt library, which no registry here serves. It keeps the two calls
// that AppCrypt makes and does the work with .NET's own cryptography: AES-256-CBC with a key
// derived from the password and a random salt, a random IV and an HMAC-SHA256 over all it writes.
// Its file layout is its own: salt, IV, cipher text, HMAC.
using System;
using System.IO;
using System.Security.Cryptography;

namespace SharpAESCrypt
{
    public class SharpAESCrypt
    {
        const int SaltSize = 16;
        const int IvSize = 16;
        const int MacSize = 32;
        const int Iterations = 100000;

        // maxThreads is not used.
        public static void Encrypt(string password, string inputfile, string outputfile, int maxThreads)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
            byte[] iv = RandomNumberGenerator.GetBytes(IvSize);
            DeriveKeys(password, salt, out byte[] aesKey, out byte[] macKey);

            using Aes aes = Aes.Create();
            aes.Key = aesKey;
            byte[] body = aes.EncryptCbc(File.ReadAllBytes(inputfile), iv);

            byte[] data = new byte[SaltSize + IvSize + body.Length];
            salt.CopyTo(data, 0);
            iv.CopyTo(data, SaltSize);
            body.CopyTo(data, SaltSize + IvSize);

            using FileStream output = File.Create(outputfile);
            output.Write(data);
            output.Write(HMACSHA256.HashData(macKey, data));
        }

        // skipFileSizeCheck and maxThreads are not used. Throws before it writes anything when
        // the password is wrong or the file was altered.
        public static void Decrypt(string password, string inputfile, string outputfile, bool skipFileSizeCheck, int maxThreads)
        {
            byte[] file = File.ReadAllBytes(inputfile);
            if (file.Length < SaltSize + IvSize + MacSize)
            {
                throw new InvalidDataException("Not an encrypted file: " + inputfile);
            }

            ReadOnlySpan<byte> data = file.AsSpan(0, file.Length - MacSize);
            byte[] salt = data.Slice(0, SaltSize).ToArray();
            DeriveKeys(password, salt, out byte[] aesKey, out byte[] macKey);

            if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(macKey, data), file.AsSpan(data.Length)))
            {
                throw new CryptographicException("Wrong password or altered file: " + inputfile);
            }

            using Aes aes = Aes.Create();
            aes.Key = aesKey;
            File.WriteAllBytes(outputfile, aes.DecryptCbc(data.Slice(SaltSize + IvSize), data.Slice(SaltSize, IvSize)));
        }

        static void DeriveKeys(string password, byte[] salt, out byte[] aesKey, out byte[] macKey)
        {
            byte[] keys = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 64);
            aesKey = keys[..32];
            macKey = keys[32..];
        }
    }
}
