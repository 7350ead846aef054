/*
 * Talks JSON to the M-Files REST service: each public method builds a path relative to the service
 * URL and goes through Get or Send<T>, which serialize with Newtonsoft and call the private Send
 * that does the HTTP exchange. Headers held in one dictionary are copied onto every request, so
 * what ClientHelper puts there (credentials, then a token) applies to all later calls. Server
 * error answers become InvalidOperationException; file bodies go raw as octet-stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// Client for the M-Files Web Service (REST) of one vault. Every call goes to the server, and a
    /// non-2xx answer throws InvalidOperationException with the server's message.
    /// </summary>
    public class ClientWrapper
    {
        private readonly Uri _serviceUri;
        /// <summary>
        /// Filled by ClientHelper and copied onto every request by Send.
        /// </summary>
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        internal ClientWrapper(Uri service_uri)
        {
            // Relative paths are resolved against the URL, so it must end with a slash.
            _serviceUri = service_uri.AbsoluteUri.EndsWith("/") ? service_uri : new Uri(service_uri.AbsoluteUri + "/");
        }

        internal IDictionary<string, string> Headers => _headers;

        public IEnumerable<ObjType> GetObjectTypes()
        {
            return Get<List<ObjType>>("structure/objecttypes");
        }

        public IEnumerable<ObjectClass> GetObjectClasses()
        {
            return Get<List<ObjectClass>>("structure/classes");
        }

        public IEnumerable<ObjectClass> GetObjectClasses(int object_type_id)
        {
            return Get<List<ObjectClass>>("structure/classes?objtype=" + object_type_id);
        }

        public ExtendedObjectClass GetObjectClassById(int class_id)
        {
            return Get<ExtendedObjectClass>("structure/classes/" + class_id);
        }

        public IEnumerable<PropertyDef> GetPropertyDefinitions()
        {
            return Get<List<PropertyDef>>("structure/properties");
        }

        /// <summary>
        /// The items of a value list, or the objects of an object type by title; at most max_results.
        /// </summary>
        public IEnumerable<ValueListItem> GetValueListItems(int value_list_id, int max_results)
        {
            // Only Items is returned; MoreResults from the answer is not passed on.
            return Get<Results<ValueListItem>>($"valuelists/{value_list_id}/items?limit={max_results}").Items;
        }

        internal IEnumerable<ValueListItem> GetValueListItems(int value_list_id, NameFilterCondition condition, int max_results)
        {
            // The server filter returns names containing the text; Matches then narrows by the
            // operator and Take applies the limit after narrowing. With StartsWith "ab", server
            // items "ab1" and "xab" leave only "ab1".
            return Get<Results<ValueListItem>>($"valuelists/{value_list_id}/items?filter={Uri.EscapeDataString(condition.Value)}")
                .Items.Where(item => condition.Matches(item.Name)).Take(max_results).ToList();
        }

        internal IEnumerable<ObjectVersion> GetObjects(int object_type_id, QuickSearchCondition condition)
        {
            return Get<Results<ObjectVersion>>($"objects?q={Uri.EscapeDataString(condition.Value)}&o={object_type_id}").Items;
        }

        public ObjectVersion GetLatestVersion(int object_type_id, int object_id)
        {
            return Get<ObjectVersion>($"objects/{object_type_id}/{object_id}/latest");
        }

        public ObjectVersion CheckOut(int object_type_id, int object_id, string version)
        {
            // The status goes to the checkedout resource of the given version, as CheckedOutToMe.
            return SetCheckOutStatus(object_type_id, object_id, version, MFCheckOutStatus.CheckedOutToMe);
        }

        public ObjectVersion CheckOutLatest(int object_type_id, int object_id)
        {
            // "latest" is used as the version segment of the path.
            return CheckOut(object_type_id, object_id, "latest");
        }

        public ObjectVersion CheckInLatest(int object_type_id, int object_id)
        {
            return SetCheckOutStatus(object_type_id, object_id, "latest", MFCheckOutStatus.CheckedIn);
        }

        public Stream DownloadFileContent(int object_type_id, int object_id, string version, int file_id)
        {
            // The whole file is read into memory before the stream is returned, so it stays
            // readable after the response closes.
            return new MemoryStream(Send("GET", $"objects/{object_type_id}/{object_id}/{version}/files/{file_id}/content", null, null));
        }

        /// <summary>
        /// Uploads to the server's temporary files, titled and typed by the stream's file name.
        /// </summary>
        public UploadInfo UploadTemporaryFile(Stream stream)
        {
            return UploadTemporaryFile(stream, null);
        }

        /// <summary>
        /// Uploads to the server's temporary files under the given title (the stream's file name
        /// when null), with the extension of the stream's file.
        /// </summary>
        public UploadInfo UploadTemporaryFile(Stream stream, string title)
        {
            // A stream that is not a FileStream has no name, so Title and Extension both become ""
            // when no title is given.
            var file_name = (stream as FileStream)?.Name ?? "";
            // The server answers with upload info; Title and Extension are then filled in locally.
            var upload_info = Deserialize<UploadInfo>(Send("POST", "files", ReadAll(stream), "application/octet-stream"));
            upload_info.Title = title ?? Path.GetFileNameWithoutExtension(file_name);
            // "report.pdf" gives "pdf"; a name without an extension gives "".
            upload_info.Extension = Path.GetExtension(file_name).TrimStart('.');
            return upload_info;
        }

        public ObjectVersion UploadFileContentLatest(int object_type_id, int object_id, int file_id, Stream stream)
        {
            return Deserialize<ObjectVersion>(Send("PUT", $"objects/{object_type_id}/{object_id}/latest/files/{file_id}/content", ReadAll(stream), "application/octet-stream"));
        }

        public ObjectVersion UpdateFileInfoLatest(int object_type_id, int object_id, int file_id, UploadInfo upload_info)
        {
            return Send<ObjectVersion>("PUT", $"objects/{object_type_id}/{object_id}/latest/files/{file_id}", upload_info);
        }

        public ObjectVersion CreateObject(int object_type_id, ObjectCreationInfo object_creation_info)
        {
            return Send<ObjectVersion>("POST", "objects/" + object_type_id, object_creation_info);
        }

        public void DestroyObject(int object_type_id, int object_id)
        {
            // allVersions=true asks the server to destroy every version of the object.
            Send("DELETE", $"objects/{object_type_id}/{object_id}/latest?allVersions=true", null, null);
        }

        internal T Get<T>(string path)
        {
            return Deserialize<T>(Send("GET", path, null, null));
        }

        internal T Send<T>(string method, string path, object body)
        {
            // The body is always sent as JSON; a null body is serialized as the text null.
            return Deserialize<T>(Send(method, path, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)), "application/json"));
        }

        private ObjectVersion SetCheckOutStatus(int object_type_id, int object_id, string version, MFCheckOutStatus status)
        {
            // The status goes as a JSON object with one Value field holding its number.
            return Send<ObjectVersion>("PUT", $"objects/{object_type_id}/{object_id}/{version}/checkedout", new PrimitiveType<int> { Value = (int)status });
        }

        /// <summary>
        /// Sends one request and returns the answer's body. A WebException that carries no answer
        /// (the server was not reached) is passed on as it is.
        /// </summary>
        private byte[] Send(string method, string path, byte[] body, string content_type)
        {
            // Resolves path against the slash-ended service URL set in the constructor.
            var request = (HttpWebRequest)WebRequest.Create(new Uri(_serviceUri, path));
            request.Method = method;
            foreach (var header in _headers)
            {
                request.Headers[header.Key] = header.Value;
            }

            try
            {
                // Requests without a body, such as GET, send no content type or length.
                if (body != null)
                {
                    request.ContentType = content_type;
                    request.ContentLength = body.Length;
                    using (var request_stream = request.GetRequestStream())
                    {
                        request_stream.Write(body, 0, body.Length);
                    }
                }

                // GetResponse throws WebException for non-2xx answers, which the catch below turns
                // into InvalidOperationException.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return ReadAll(response.GetResponseStream());
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse error_response)
            {
                // Disposing the error response frees its connection after its body is read.
                using (error_response)
                {
                    var text = Encoding.UTF8.GetString(ReadAll(error_response.GetResponseStream()));
                    string message = null;
                    try
                    {
                        // Uses the Message field of a JSON error body; a body that is not JSON
                        // leaves message null.
                        message = JsonConvert.DeserializeObject<PrimitiveMessage>(text)?.Message;
                    }
                    catch (JsonException)
                    {
                    }

                    // Without a message the status is used, e.g. "404 Not Found"; the WebException
                    // is kept as the inner exception.
                    throw new InvalidOperationException(message ?? $"{(int)error_response.StatusCode} {error_response.StatusDescription}", ex);
                }
            }
        }

        private static T Deserialize<T>(byte[] body)
        {
            // Dates stay text as the server sent them; ObjectFile reads its own.
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(body), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        /// <summary>
        /// Copies from the stream's current position to its end.
        /// </summary>
        private static byte[] ReadAll(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Shape of a JSON error body: only its Message field is read.
        /// </summary>
        private class PrimitiveMessage
        {
            public string Message { get; set; }
        }
    }
}
