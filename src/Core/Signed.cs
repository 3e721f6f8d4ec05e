/*
 * Fetches a JSON file of the update server and reads it only when <file>.sig, the base64 RSA
 * PKCS#1 v1.5 SHA-256 signature of its bytes, matches the launcher's public key.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Talnenor.Launcher.Core
{
    public sealed class SignatureException : Exception
    {
        public SignatureException(string message) : base(message) { }
    }

    public static class Signed
    {
        /// <summary>
        /// A signature that cannot be fetched or decoded counts as missing.
        /// </summary>
        public static async Task<T> FetchAsync<T>(IHttpSource http, string baseUrl, string path, string publicKeyXml,
            CancellationToken ct, int retries)
        {
            var uri = new Uri(new Uri(baseUrl), path);
            var data = await GetAsync(http, uri, ct, retries);
            byte[] sig = null;
            try { sig = Convert.FromBase64String(Encoding.ASCII.GetString(await GetAsync(http, new Uri(uri + ".sig"), ct, retries))); }
            catch (Exception ex) when (ex is HttpRequestException || ex is FormatException) { }
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(publicKeyXml);
                if (sig == null || !rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new SignatureException("netinkamas arba trūkstamas parašas: " + uri);
            }
            return Json.Read<T>(Encoding.UTF8.GetString(data));
        }

        static async Task<byte[]> GetAsync(IHttpSource http, Uri uri, CancellationToken ct, int retries)
        {
            for (var i = 0; ; i++)
            {
                try { return await http.GetBytesAsync(uri, ct); }
                catch (Exception) when (i < retries && !ct.IsCancellationRequested) { }
                await Task.Delay(1000, ct);
            }
        }
    }
}
