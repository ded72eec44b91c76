// Stand-in for Facebook's Graph API and CN's sign-in, which these machines can't reach: an HTTP server on
// 127.0.0.1 with its state in memory, answering the calls that FacebookRestClient makes in the shapes the
// real API uses. On start it signs its user in as CN does: it stores its access token, protected, in value
// token of CN's Facebook key, and graph_url pointing at itself.
// Usage: mono GraphApi.exe <port> [chunk size of video uploads, bytes]
// It prints a line per request, and the byte count and MD5 of each photo or video it has whole.
// Typed lines: "hold" holds the next reply to a video chunk, until the next line.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Win32;

class GraphApi
{
    class LiveVideo
    {
        public string Title, Description;
        public int Views;
        public List<object> Comments = new List<object>();
        public List<object> Likes = new List<object>();
    }

    class Upload
    {
        public long Size, VideoId;
        public MemoryStream Bytes = new MemoryStream();
    }

    static readonly Dictionary<string, LiveVideo> liveVideos = new Dictionary<string, LiveVideo>();
    static readonly Dictionary<string, Upload> uploads = new Dictionary<string, Upload>();
    static readonly AutoResetEvent release = new AutoResetEvent(false);
    static volatile bool hold;
    static string baseUrl, token, userId, userName = "Test User";
    static long chunkSize = 1048576, nextId = 1000;

    static void Main(string[] args)
    {
        baseUrl = "http://127.0.0.1:" + int.Parse(args[0]);
        if (args.Length > 1)
        {
            chunkSize = long.Parse(args[1]);
        }
        token = Guid.NewGuid().ToString("N");
        userId = NewId();
        using (var key = Registry.CurrentUser.CreateSubKey("Software\\LANLETRA\\CN\\Facebook"))
        {
            key.SetValue("token", ProtectedData.Protect(Encoding.Unicode.GetBytes(token),
                DVRShared.Entropy, DataProtectionScope.CurrentUser));
            key.SetValue("graph_url", baseUrl);
        }

        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line == "hold")
                {
                    hold = true;
                    Console.WriteLine("holding the next video chunk's reply");
                }
                else
                {
                    release.Set();
                }
            }
        }) { IsBackground = true }.Start();
        Console.WriteLine("user {0} ({1}) signed in with token {2}; listening on {3}", userId, userName, token, baseUrl);

        while (true)
        {
            var context = listener.GetContext();
            try
            {
                Serve(context);
            }
            catch (Exception e)
            {
                Console.WriteLine("  " + e.Message);
            }
        }
    }

    static string NewId()
    {
        return (++nextId).ToString();
    }

    static void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        var files = new Dictionary<string, byte[]>();
        var p = ReadParameters(request, files);
        var path = request.Url.AbsolutePath.Trim('/').Split('/');
        int status = 200;
        object reply;
        string contentType = "application/json";

        if (path.Length == 2 && path[0] == "player" && liveVideos.ContainsKey(path[1]))
        {
            liveVideos[path[1]].Views++;
            reply = "<html><body>live video " + path[1] + "</body></html>";
            contentType = "text/html";
        }
        else if (p["access_token"] != token)
        {
            status = 400;
            reply = Error("Invalid OAuth access token.", "OAuthException", 190);
        }
        else
        {
            reply = Handle(request.HttpMethod, path, p, files, ref status);
        }

        var text = reply as string ?? new JavaScriptSerializer().Serialize(reply);
        var log = string.Join(" ", p.AllKeys.Where(k => k != "access_token").Select(k => k + "=" + p[k])
            .Concat(files.Select(f => f.Key + "=<" + f.Value.Length + " bytes>")));
        Console.WriteLine("{0} {1} {2} -> {3} {4}", request.HttpMethod, request.Url.AbsolutePath, log, status,
            contentType == "text/html" ? "" : text);

        var bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    static object Handle(string method, string[] path, NameValueCollection p, Dictionary<string, byte[]> files,
        ref int status)
    {
        var get = method == "GET";
        var node = path[0];
        var edge = path.Length > 1 ? path[1] : null;
        LiveVideo video;
        liveVideos.TryGetValue(node, out video);

        if (get && node == "me" && edge == null)
        {
            return new { id = userId, name = userName };
        }
        if (!get && node == userId && edge == "live_videos")
        {
            var id = NewId();
            liveVideos[id] = new LiveVideo { Title = p["title"], Description = p["description"] };
            return new { id, secure_stream_url = "rtmps://127.0.0.1:443/rtmp/FB-" + id + "-0-" + Guid.NewGuid().ToString("N") };
        }
        if (get && video != null && edge == null)
        {
            var fields = new Dictionary<string, object> { { "id", node } };
            foreach (var field in (p["fields"] ?? "").Split(','))
            {
                var value = field == "title" ? video.Title
                    : field == "description" ? video.Description
                    : field == "live_views" ? video.Views
                    : field == "permalink_url" ? "/" + userId + "/videos/" + node
                    : field == "embed_html" ? "<iframe src=\"" + baseUrl + "/player/" + node +
                        "\" width=\"1280\" height=\"720\" frameborder=\"0\"></iframe>"
                    : field == "video" ? (object)new { id = node }
                    : null;
                if (value != null)
                {
                    fields[field] = value;
                }
            }
            return fields;
        }
        if (video != null && edge == "comments")
        {
            if (get)
            {
                var data = video.Comments.ToList();
                if (p["order"] == "reverse_chronological")
                {
                    data.Reverse();
                }
                return new { data };
            }
            var id = node + "_" + NewId();
            video.Comments.Add(new { id, message = p["message"], from = new { id = NewId(), name = p["name"] } });
            return new { id };
        }
        if (video != null && (edge == "likes" || edge == "reactions"))
        {
            if (!get)
            {
                video.Likes.Add(new { id = NewId(), name = p["name"] });
                return new { success = true };
            }
            var reply = new Dictionary<string, object>
            {
                { "data", edge == "likes" ? video.Likes : video.Likes.Select(like => new { like, type = "LIKE" }).ToList<object>() }
            };
            if (p["summary"] != null)
            {
                reply["summary"] = edge == "likes" ? (object)new { total_count = video.Likes.Count }
                    : new { total_count = video.Likes.Count, viewer_reaction = "NONE" };
            }
            return reply;
        }
        if (!get && node == userId && edge == "photos" && files.ContainsKey("source"))
        {
            var id = NewId();
            Received("photo", id, files["source"]);
            return new { id, post_id = userId + "_" + id };
        }
        if (!get && node == userId && edge == "videos")
        {
            return UploadVideo(p, files, ref status);
        }

        status = 400;
        return Error("Unsupported " + method.ToLower() + " request.", "GraphMethodException", 100);
    }

    static object UploadVideo(NameValueCollection p, Dictionary<string, byte[]> files, ref int status)
    {
        Upload upload;
        var sessionId = p["upload_session_id"];
        var phase = p["upload_phase"];
        if (phase == "start")
        {
            sessionId = NewId();
            upload = uploads[sessionId] = new Upload { Size = long.Parse(p["file_size"]), VideoId = long.Parse(NewId()) };
            var first = NextChunk(upload);
            first["video_id"] = upload.VideoId.ToString();
            first["upload_session_id"] = sessionId;
            return first;
        }
        if (sessionId == null || !uploads.TryGetValue(sessionId, out upload))
        {
            status = 400;
            return Error("Invalid upload session.", "OAuthException", 6000);
        }
        if (phase == "finish")
        {
            return new { success = upload.Bytes.Length == upload.Size };
        }
        if (phase != "transfer" || p["start_offset"] != upload.Bytes.Length.ToString() || !files.ContainsKey("video_file_chunk"))
        {
            // the chunk it wants, as Facebook does
            status = 400;
            return new
            {
                error = new
                {
                    message = "Start offset does not match the expected one.",
                    type = "OAuthException",
                    code = 6000,
                    error_data = NextChunk(upload)
                }
            };
        }

        var chunk = files["video_file_chunk"];
        upload.Bytes.Write(chunk, 0, chunk.Length);
        if (upload.Bytes.Length == upload.Size)
        {
            Received("video", upload.VideoId.ToString(), upload.Bytes.ToArray());
        }
        if (hold)
        {
            hold = false;
            Console.WriteLine("holding the reply to the chunk at {0}", p["start_offset"]);
            release.WaitOne();
        }
        return NextChunk(upload);
    }

    // the offsets of the chunk it wants next, as strings like Facebook's
    static Dictionary<string, object> NextChunk(Upload upload)
    {
        var received = upload.Bytes.Length;
        return new Dictionary<string, object>
        {
            { "start_offset", received.ToString() },
            { "end_offset", Math.Min(received + chunkSize, upload.Size).ToString() }
        };
    }

    static void Received(string kind, string id, byte[] bytes)
    {
        using (var md5 = MD5.Create())
        {
            Console.WriteLine("{0} {1}: {2} bytes, MD5 {3}", kind, id, bytes.Length,
                BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "").ToLower());
        }
    }

    static object Error(string message, string type, int code)
    {
        return new { error = new { message, type, code } };
    }

    // the query, and a form-urlencoded or multipart body
    static NameValueCollection ReadParameters(HttpListenerRequest request, Dictionary<string, byte[]> files)
    {
        var p = new NameValueCollection(request.QueryString);
        var body = new MemoryStream();
        request.InputStream.CopyTo(body);
        var data = body.ToArray();
        var type = request.ContentType ?? "";
        if (type.StartsWith("application/x-www-form-urlencoded"))
        {
            p.Add(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(data)));
        }
        else if (type.StartsWith("multipart/form-data"))
        {
            var boundary = Encoding.ASCII.GetBytes("\r\n--" + Regex.Match(type, "boundary=\"?([^\";]+)").Groups[1].Value);
            var headersEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            var part = IndexOf(data, boundary.Skip(2).ToArray(), 0);
            while (part >= 0)
            {
                var headers = part + boundary.Length - 2;
                var content = IndexOf(data, headersEnd, headers) + headersEnd.Length;
                var end = IndexOf(data, boundary, content);
                if (content < headersEnd.Length || end < 0)
                {
                    break;
                }
                var header = Encoding.UTF8.GetString(data, headers, content - headers);
                var name = Regex.Match(header, " name=\"([^\"]*)\"").Groups[1].Value;
                var value = new byte[end - content];
                Array.Copy(data, content, value, 0, value.Length);
                if (header.Contains("filename="))
                {
                    files[name] = value;
                }
                else
                {
                    p.Add(name, Encoding.UTF8.GetString(value));
                }
                part = end + 2;
            }
        }
        return p;
    }

    static int IndexOf(byte[] data, byte[] pattern, int from)
    {
        for (var i = from; i <= data.Length - pattern.Length; i++)
        {
            var j = 0;
            while (j < pattern.Length && data[i + j] == pattern[j])
            {
                j++;
            }
            if (j == pattern.Length)
            {
                return i;
            }
        }
        return -1;
    }
}
