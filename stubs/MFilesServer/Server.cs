// Stand-in for the M-Files Web Service: serves the REST calls that the connectors send, from an
// in-memory vault, over HttpListener on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriraTor.Connectors.MFiles.Lib;

namespace MFilesServer
{
    public class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, UserData> _tokens = new Dictionary<string, UserData>();
        private readonly Dictionary<int, byte[]> _uploads = new Dictionary<int, byte[]>();
        private int _lastUploadId;

        public Server(VaultData vault, int port)
        {
            Vault = vault;
            ServiceUrl = $"http://127.0.0.1:{port}/REST/";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public VaultData Vault { get; }

        public string ServiceUrl { get; }

        /// <summary>Starts answering; requests are served one at a time on a background thread.</summary>
        public void Start()
        {
            _listener.Start();
            // This stub handles requests one after another on this single thread, so a slow
            // request holds up every other caller; the real web service serves callers
            // concurrently.
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }

                    Serve(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var answer = Answer(context.Request);
                response.StatusCode = 200;
                Write(response, answer as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer)), answer is byte[] ? "application/octet-stream" : "application/json");
            }
            catch (Exception ex)
            {
                response.StatusCode = ex is HttpError error ? error.Status : 400;
                Write(response, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { ex.Message })), "application/json");
            }
        }

        private static void Write(HttpListenerResponse response, byte[] body, string content_type)
        {
            response.ContentType = content_type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private object Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            if (!path.StartsWith("/REST/", StringComparison.OrdinalIgnoreCase))
            {
                throw new HttpError(404, "Not found: " + path);
            }

            var route = request.HttpMethod + " " + string.Join("/", path.Substring(6).Split('/').Select(s => int.TryParse(s, out _) ? "#" : s.ToLowerInvariant()));
            var segments = path.Substring(6).Split('/');
            var ids = segments.Where(s => int.TryParse(s, out _)).Select(int.Parse).ToArray();
            // objects/TYPE/ID/VERSION/...: VERSION is a number or "latest".
            var version = segments.Length > 3 ? segments[3] : "latest";
            var query = request.QueryString;
            var body = ReadAll(request.InputStream);

            switch (route)
            {
                case "GET server/vaults":
                    SignIn(request.Headers["X-Username"], request.Headers["X-Password"], request.Headers["X-WindowsUser"] == "true");
                    return new[] { new Vault { Name = Vault.Name, GUID = Vault.GUID } };

                case "POST server/authenticationtokens":
                    var sign_in = Read<JObject>(body);
                    var user = SignIn((string)sign_in["Username"], (string)sign_in["Password"], (bool?)sign_in["WindowsUser"] ?? false);
                    if (!string.Equals((string)sign_in["VaultGuid"], Vault.GUID, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new HttpError(404, "Vault not found: " + sign_in["VaultGuid"]);
                    }

                    var token = Guid.NewGuid().ToString("N");
                    _tokens[token] = user;
                    return new PrimitiveType<string> { Value = token };
            }

            if (!_tokens.TryGetValue(request.Headers["X-Authentication"] ?? "", out var caller))
            {
                throw new HttpError(401, "Not signed in");
            }

            switch (route)
            {
                case "GET structure/objecttypes":
                    return Vault.ObjectTypes;
                case "GET structure/classes":
                    return Vault.Classes.Where(c => query["objtype"] == null || c.ObjectType.ToString() == query["objtype"])
                                        .Select(c => new ObjectClass { ID = c.ID, Name = c.Name });
                case "GET structure/classes/#":
                    return Vault.Classes.FirstOrDefault(c => c.ID == ids[0]) ?? throw new HttpError(404, "Class not found: " + ids[0]);
                case "GET structure/properties":
                    return Vault.Properties;
                case "GET valuelists/#/items":
                    return ValueListItems(ids[0], query["filter"], query["limit"]);
                case "GET objects":
                    return new Results<ObjectVersion>
                    {
                        Items = Vault.Objects.Where(o => (query["o"] == null || o.Type.ToString() == query["o"]) &&
                                                         (Contains(o.Latest.Title, query["q"]) || o.Latest.Files.Any(f => Contains(f.Name, query["q"]))))
                                             .Select(o => Describe(o, o.Latest, caller)).ToList()
                    };
                case "POST objects/#":
                    return Create(ids[0], Read<ObjectCreationInfo>(body), caller);
                case "GET objects/#/#/latest":
                case "GET objects/#/#/#":
                    return Describe(Find(ids), Version(Find(ids), version), caller);
                case "PUT objects/#/#/latest/checkedout":
                case "PUT objects/#/#/#/checkedout":
                    return SetCheckOut(Find(ids), version, Read<PrimitiveType<int>>(body).Value, caller);
                case "GET objects/#/#/latest/files/#/content":
                case "GET objects/#/#/#/files/#/content":
                    return File(Version(Find(ids), version), ids.Last()).Content;
                case "PUT objects/#/#/latest/files/#/content":
                    return Replace(Find(ids), ids.Last(), caller, file => file.Content = body);
                case "PUT objects/#/#/latest/files/#":
                    var upload_info = Read<UploadInfo>(body);
                    var content = TakeUpload(upload_info.UploadID);
                    return Replace(Find(ids), ids.Last(), caller, file =>
                    {
                        file.Content = content;
                        file.Name = upload_info.Title ?? file.Name;
                        file.Extension = upload_info.Extension ?? file.Extension;
                    });
                case "DELETE objects/#/#/latest":
                    Vault.Objects.Remove(Find(ids));
                    return new { };
                case "POST files":
                    _uploads[++_lastUploadId] = body;
                    return new UploadInfo { UploadID = _lastUploadId, Size = body.Length };
                default:
                    throw new HttpError(404, $"Not found: {request.HttpMethod} {path}");
            }
        }

        private UserData SignIn(string username, string password, bool windows_user)
        {
            return Vault.Users.FirstOrDefault(u => string.Equals(u.Name, username, StringComparison.OrdinalIgnoreCase) && u.Password == password && u.Windows == windows_user)
                   ?? throw new HttpError(403, "Wrong user name or password");
        }

        private Results<ValueListItem> ValueListItems(int id, string filter, string limit)
        {
            // An object type is a value list of its objects, by title.
            var items = Vault.ObjectTypes.Any(t => t.ID == id)
                ? Vault.Objects.Where(o => o.Type == id).Select(o => new ValueListItem { ID = o.ID, Name = o.Latest.Title })
                : (Vault.ValueLists.FirstOrDefault(l => l.ID == id) ?? throw new HttpError(404, "Value list not found: " + id)).Items;
            var found = items.Where(i => Contains(i.Name, filter)).ToList();
            var max = limit == null ? found.Count : int.Parse(limit);
            return new Results<ValueListItem> { Items = found.Take(max).ToList(), MoreResults = found.Count > max };
        }

        private ObjectVersion Create(int type, ObjectCreationInfo info, UserData caller)
        {
            if (!Vault.ObjectTypes.Any(t => t.ID == type))
            {
                throw new HttpError(404, "Object type not found: " + type);
            }

            var properties = info.PropertyValues.ToList();
            var class_id = properties.FirstOrDefault(p => p.PropertyDef == 100)?.TypedValue?.Lookup?.Item;
            var object_class = Vault.Classes.FirstOrDefault(c => c.ID == class_id) ?? throw new HttpError(400, "Class not found: " + class_id);
            var unknown = properties.FirstOrDefault(p => !Vault.Properties.Any(d => d.ID == p.PropertyDef));
            if (unknown != null)
            {
                throw new HttpError(400, "Property definition not found: " + unknown.PropertyDef);
            }

            var files = (info.Files ?? new UploadInfo[0]).Select((upload, index) => new FileData
            {
                ID = index + 1, Name = upload.Title, Extension = upload.Extension, Version = 1,
                ChangeTimeUtc = DateTime.UtcNow.ToString("o"), Content = TakeUpload(upload.UploadID)
            }).ToList();

            var title = properties.FirstOrDefault(p => p.PropertyDef == 0)?.TypedValue?.Value?.ToString() ?? files.FirstOrDefault()?.Name;
            foreach (var required in object_class.AssociatedPropertyDefs.Where(a => a.Required))
            {
                if (!properties.Any(p => p.PropertyDef == required.PropertyDef) && !(required.PropertyDef == 0 && title != null))
                {
                    throw new HttpError(400, "Required property is missing: " + Vault.Properties.FirstOrDefault(d => d.ID == required.PropertyDef)?.Name);
                }
            }

            var obj = new ObjectData { Type = type, ID = Vault.Objects.Where(o => o.Type == type).Select(o => o.ID).DefaultIfEmpty(0).Max() + 1 };
            obj.Versions.Add(new VersionData { Version = 1, Title = title, Class = object_class.ID, Properties = properties, Files = files });
            Vault.Objects.Add(obj);
            return Describe(obj, obj.Latest, caller);
        }

        /// <summary>2 checks out (making the next version), 0 checks in (keeping it).</summary>
        private ObjectVersion SetCheckOut(ObjectData obj, string version, int status, UserData caller)
        {
            var target = Version(obj, version);
            if (obj.CheckedOutTo != null && obj.CheckedOutTo != caller.Name)
            {
                throw new HttpError(409, "The object is checked out to another user");
            }

            if (status == (int)MFCheckOutStatus.CheckedOutToMe)
            {
                if (obj.CheckedOutTo == null)
                {
                    if (target != obj.Latest)
                    {
                        throw new HttpError(409, "Only the latest version can be checked out");
                    }

                    obj.Versions.Add(obj.Latest.Next());
                    obj.CheckedOutTo = caller.Name;
                }
            }
            else if (status == (int)MFCheckOutStatus.CheckedIn)
            {
                if (obj.CheckedOutTo == null)
                {
                    throw new HttpError(400, "The object is not checked out");
                }

                obj.CheckedOutTo = null;
            }
            else
            {
                throw new HttpError(400, "Unsupported check-out status: " + status);
            }

            return Describe(obj, obj.Latest, caller);
        }

        private ObjectVersion Replace(ObjectData obj, int file_id, UserData caller, Action<FileData> change)
        {
            if (obj.CheckedOutTo != caller.Name)
            {
                throw new HttpError(409, "The object must be checked out to you");
            }

            var file = File(obj.Latest, file_id);
            change(file);
            file.Version = obj.Latest.Version;
            file.ChangeTimeUtc = DateTime.UtcNow.ToString("o");
            return Describe(obj, obj.Latest, caller);
        }

        private ObjectData Find(int[] ids)
        {
            return Vault.Objects.FirstOrDefault(o => o.Type == ids[0] && o.ID == ids[1]) ?? throw new HttpError(404, $"Object not found: Type={ids[0]} ID={ids[1]}");
        }

        private static VersionData Version(ObjectData obj, string version)
        {
            return version == "latest" ? obj.Latest
                : obj.Versions.FirstOrDefault(v => v.Version.ToString() == version) ?? throw new HttpError(404, "Version not found: " + version);
        }

        private static FileData File(VersionData version, int file_id)
        {
            return version.Files.FirstOrDefault(f => f.ID == file_id) ?? throw new HttpError(404, "File not found: " + file_id);
        }

        private byte[] TakeUpload(int upload_id)
        {
            if (!_uploads.TryGetValue(upload_id, out var content))
            {
                throw new HttpError(400, "Upload not found: " + upload_id);
            }

            _uploads.Remove(upload_id);
            return content;
        }

        private static ObjectVersion Describe(ObjectData obj, VersionData version, UserData caller)
        {
            return new ObjectVersion
            {
                ObjVer = new ObjVer { ID = obj.ID, Type = obj.Type, Version = version.Version },
                Title = version.Title,
                Class = version.Class,
                Files = version.Files.Select(f => new ObjectFile { ID = f.ID, Name = f.Name, Extension = f.Extension, Version = f.Version, ChangeTimeUtc = f.ChangeTimeUtc }).ToArray(),
                ObjectCheckedOut = obj.CheckedOutTo != null,
                ObjectCheckedOutToThisUser = obj.CheckedOutTo == caller.Name
            };
        }

        private static bool Contains(string text, string part)
        {
            return string.IsNullOrEmpty(part) || (text ?? "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static T Read<T>(byte[] body)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(body), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })
                   ?? throw new HttpError(400, "A body is required");
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private class HttpError : Exception
        {
            public HttpError(int status, string message) : base(message)
            {
                Status = status;
            }

            public int Status { get; }
        }
    }
}
