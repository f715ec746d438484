using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Uploads of export files.
    /// </summary>
    public static class HttpController
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Posts the file as the multipart field "file" beside the form fields of data and
        /// returns the answer's text.
        /// </summary>
        public static async Task<string> SendFile(string url, string filePath, Dictionary<string, string> data)
        {
            using (var content = new MultipartFormDataContent())
            using (var file = File.OpenRead(filePath))
            {
                foreach (var field in data)
                {
                    content.Add(new StringContent(field.Value ?? ""), field.Key);
                }
                content.Add(new StreamContent(file), "file", Path.GetFileName(filePath));
                using (var response = await _httpClient.PostAsync(url, content).ConfigureAwait(false))
                {
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
