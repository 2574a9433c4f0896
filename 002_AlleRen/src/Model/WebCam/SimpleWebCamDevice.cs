/*
 * Downloads a resource from a URL and returns its bytes, using a client with a five-second timeout
 * and adding a Basic Authorization header when both user and password are given. Any exception,
 * including a timeout or a non-success status from GetStreamAsync, makes the method return null
 * instead of throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace AlleRen.Model.WebCam;
public static class SimpleWebCamDevice
{
    public static async Task<byte[]> GetImage(string url, string user, string password)
    {
        try
        {
            using (var client = WebServiceHttpClient.CreateClient())
            {
                client.Timeout = TimeSpan.FromSeconds(5);

                if (user != null && password != null)
                {
                    // Clearing first drops any default headers the factory put on the client, so
                    // only the Authorization header is sent.
                    client.DefaultRequestHeaders.Clear();
                    client.DefaultRequestHeaders.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
                }

                await using (var stream = await client.GetStreamAsync(url))
                {
                    await using var ms = new MemoryStream();
                    await stream.CopyToAsync(ms);
                    await stream.FlushAsync();
                    return ms.ToArray();
                }
            }
        }
        catch
        {
            return null;
        }
    }
}
