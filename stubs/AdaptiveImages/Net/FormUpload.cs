/*
 * Stands in for the add-on's multipart form poster: sends a multipart/form-data body through
 * HttpWebRequest, with the caller's user agent, Authorization header and proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace BrivoTra.Episerver.AdaptiveImages.Net
{
    public static class FormUpload
    {
        /// <summary>
        /// A file part: its bytes, file name and content type.
        /// </summary>
        public class FileParameter
        {
            public FileParameter(byte[] file, string fileName, string contentType)
            {
                File = file;
                FileName = fileName;
                ContentType = contentType;
            }

            public byte[] File { get; set; }

            public string FileName { get; set; }

            public string ContentType { get; set; }
        }

        /// <summary>
        /// Posts each FileParameter as a file part and every other value as a plain field. A reply
        /// with a failure status throws WebException.
        /// </summary>
        public static HttpWebResponse MultipartFormDataPost(string postUrl, string userAgent, Dictionary<string, object> postParameters, string authorizationHeader, WebProxy proxy)
        {
            var boundary = "----------" + Guid.NewGuid().ToString("N");
            var body = GetMultipartFormData(postParameters, boundary);

            var request = (HttpWebRequest)WebRequest.Create(postUrl);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.UserAgent = userAgent;
            request.ContentLength = body.Length;
            if (!string.IsNullOrWhiteSpace(authorizationHeader))
                request.Headers[HttpRequestHeader.Authorization] = authorizationHeader;
            if (proxy != null)
                request.Proxy = proxy;

            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }

            return (HttpWebResponse)request.GetResponse();
        }

        private static byte[] GetMultipartFormData(Dictionary<string, object> postParameters, string boundary)
        {
            var encoding = Encoding.UTF8;
            using (var stream = new MemoryStream())
            {
                foreach (var parameter in postParameters)
                {
                    var file = parameter.Value as FileParameter;
                    var header = file != null
                        ? $"--{boundary}\r\nContent-Disposition: form-data; name=\"{parameter.Key}\"; filename=\"{file.FileName ?? parameter.Key}\"\r\nContent-Type: {file.ContentType ?? "application/octet-stream"}\r\n\r\n"
                        : $"--{boundary}\r\nContent-Disposition: form-data; name=\"{parameter.Key}\"\r\n\r\n{parameter.Value}";
                    var headerBytes = encoding.GetBytes(header);
                    stream.Write(headerBytes, 0, headerBytes.Length);
                    if (file != null)
                        stream.Write(file.File, 0, file.File.Length);
                    stream.Write(encoding.GetBytes("\r\n"), 0, 2);
                }

                var footer = encoding.GetBytes($"--{boundary}--\r\n");
                stream.Write(footer, 0, footer.Length);
                return stream.ToArray();
            }
        }
    }
}
