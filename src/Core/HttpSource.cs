/*
 * Where the launcher's downloads come from: one HttpClient for the whole launcher, and an
 * interface so that the fetch and update code can be driven by any source.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Talnenor.Launcher.Core
{
    public interface IHttpSource
    {
        Task<byte[]> GetBytesAsync(Uri uri, CancellationToken ct);
        Task<Stream> OpenReadAsync(Uri uri, CancellationToken ct);
    }

    public sealed class HttpSource : IHttpSource
    {
        readonly HttpClient _client = new HttpClient();

        public HttpSource(string userAgent)
        {
            _client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        }

        public async Task<byte[]> GetBytesAsync(Uri uri, CancellationToken ct)
        {
            using (var r = await _client.GetAsync(uri, ct))
                return await r.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
        }

        public async Task<Stream> OpenReadAsync(Uri uri, CancellationToken ct)
        {
            var r = await _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!r.IsSuccessStatusCode) r.Dispose();
            return await r.EnsureSuccessStatusCode().Content.ReadAsStreamAsync();
        }
    }
}
