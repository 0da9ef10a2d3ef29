// Stand-in for the maker's shared library Garverio.Azure.CloudStorage, which no registry serves:
// uploads for real through the Azure Blob REST API (Put Block, then Put Block List).
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Garverio.Azure.CloudStorage
{
    public static class BlobHelper
    {
        private const int BlockSize = 4 * 1024 * 1024;

        /// <summary>
        /// Uploads the stream as blob blobId into the container that the SAS URI grants, in blocks.
        /// </summary>
        public static async Task UploadLargeBlobWithRestAPISasPermissionOnBlobContainer(string sasUri, string blobId, Stream stream, string licenseNumber)
        {
            var container = new UriBuilder(sasUri);
            container.Path = container.Path.TrimEnd('/') + "/" + blobId;
            string blobUri = container.Uri.AbsoluteUri;

            using (var client = new HttpClient())
            {
                var blockIds = new List<string>();
                var buffer = new byte[BlockSize];
                int read;
                while ((read = await ReadBlockAsync(stream, buffer)) > 0)
                {
                    string blockId = Convert.ToBase64String(Encoding.ASCII.GetBytes(blockIds.Count.ToString("d6")));
                    var content = new ByteArrayContent(buffer, 0, read);
                    await SendAsync(client, blobUri + "&comp=block&blockid=" + Uri.EscapeDataString(blockId), content);
                    blockIds.Add(blockId);
                }

                var blockList = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><BlockList>");
                blockIds.ForEach(id => blockList.Append("<Latest>").Append(id).Append("</Latest>"));
                blockList.Append("</BlockList>");
                await SendAsync(client, blobUri + "&comp=blocklist", new StringContent(blockList.ToString(), Encoding.UTF8, "application/xml"));
            }
            Log.Information("Blob {BlobId} uploaded for license {LicenseNumber}", blobId, licenseNumber);
        }

        private static async Task<int> ReadBlockAsync(Stream stream, byte[] buffer)
        {
            int total = 0, read;
            while (total < buffer.Length && (read = await stream.ReadAsync(buffer, total, buffer.Length - total)) > 0)
            {
                total += read;
            }
            return total;
        }

        private static async Task SendAsync(HttpClient client, string uri, HttpContent content)
        {
            using (var response = await client.PutAsync(uri, content))
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Blob upload failed: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
                }
            }
        }
    }
}
