namespace FacebookClient
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Microsoft.Win32;
    using RestSharp;

    public class FacebookRestClient
    {
        private ExtendedRestClient client;
        private string token;
        private UploadJobHelper helper;
        private long uploadedBytes;

        public FacebookRestClient()
        {
            // need TLS 1.2 supported for REST requests!
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // the Graph API's base URL: value graph_url beside the token, when present
            var graphUrl = Registry.GetValue("HKEY_CURRENT_USER\\Software\\LANLETRA\\CN\\Facebook",
                "graph_url", null) as string;
            this.client = new ExtendedRestClient(graphUrl ?? "https://graph.facebook.com");

            var tokenObj = Registry.GetValue("HKEY_CURRENT_USER\\Software\\LANLETRA\\CN\\Facebook",
                "token", "");
            if (tokenObj != null)
            {
                var tokenEncBytes = (byte[])tokenObj;
                if ((tokenEncBytes != null) && (tokenEncBytes.Length > 0))
                {
                    var tokenBytes = ProtectedData.Unprotect(tokenEncBytes, DVRShared.Entropy,
                        DataProtectionScope.CurrentUser);
                    if ((tokenBytes != null) && (tokenBytes.Length > 0))
                    {
                        this.token = Encoding.Unicode.GetString(tokenBytes).Trim('\0');
                    }
                }
            }
        }

        private RestRequest GetRequest(Method method)
        {
            var request = new RestRequest(method);
            request.AddParameter("access_token", this.token);

            return request;
        }

        public User GetUser()
        {
            // /me?fields=id,name
            var request = this.GetRequest(Method.GET);
            request.Resource = "/me";
            request.AddParameter("fields", "id,name");

            var response = this.client.Execute<User>(request);
            var error = response.ErrorException;

            return response.Data;
        }

        public bool CreateLiveVideo(User user)
        {
            bool isOK = false;

            // query current status, arguments
            var titleObj = Registry.GetValue("HKEY_CURRENT_USER\\Software\\LANLETRA\\DVR",
                "FacebookLiveVideoTitle", "");
            var descriptionObj = Registry.GetValue("HKEY_CURRENT_USER\\Software\\LANLETRA\\DVR",
                "FacebookLiveVideoDescription", "");
            var privacyObj = Registry.GetValue("HKEY_CURRENT_USER\\Software\\LANLETRA\\DVR",
                "FacebookPrivacy", "SELF");
            var title = (string)titleObj;
            var description = (string)descriptionObj;
            var privacy = (string)privacyObj;

            var request = this.GetRequest(Method.POST);
            request.Resource = "/" + user.id + "/live_videos";
            request.AddParameter("title", title);
            request.AddParameter("description", description);
            request.AddParameter("privacy",
                string.Format("{{\"value\":\"{0}\"}}", privacy));

            var response = this.client.Execute<LiveVideo>(request);
            if ((response.ErrorException == null) && (response.StatusCode == HttpStatusCode.OK) && response.Data != null)
            {
                var index = response.Data.secure_stream_url.LastIndexOf('/');
                if (index > 0)
                {
                    var serverUrl = response.Data.secure_stream_url.Substring(0, index);
                    var streamKey = response.Data.secure_stream_url.Substring(index + 1);
                    var streamEncBytes = ProtectedData.Protect(Encoding.Unicode.GetBytes(streamKey),
                        DVRShared.Entropy, DataProtectionScope.CurrentUser);
                    Registry.SetValue("HKEY_CURRENT_USER\\Software\\LANLETRA\\DVR",
                        "FacebookKey", streamEncBytes);
                    Registry.SetValue("HKEY_CURRENT_USER\\Software\\LANLETRA\\DVR",
                        "FacebookServer", serverUrl);
                    Registry.SetValue("HKEY_CURRENT_USER\\Software\\LANLETRA\\DVR",
                        "FacebookLiveVideoID", response.Data.id);
                    isOK = true;
                }
            }

            return isOK;
        }

        public void UploadImage(string jobId)
        {
            long fileSize;

            this.helper = new UploadJobHelper(jobId);

            string title;
            string description;
            string privacy;
            string upload_path;
            this.helper.GetUploadInfo(out title, out description, out privacy, out upload_path);
            var user = this.GetUser();
            if (user == null)
            {
                this.helper.SetJobStatus(UploadStatus.UPLOAD_STATUS_ERROR);
                this.helper.SetJobErrorCode(UploadErrorCodes.UPLOAD_NOT_AUTH);
            }
            else
            {
                using (BinaryReader fileReader = new BinaryReader(new FileStream(upload_path, FileMode.Open, FileAccess.Read)))
                {
                    fileSize = fileReader.BaseStream.Length;
                    this.uploadedBytes = 0;
                    var request = this.GetRequest(Method.POST);
                    request.Resource = "/" + user.id + "/photos";
                    request.AddParameter("caption", title);
                    request.Files.Add(new FileParameter
                    {
                        Name = "source",
                        Writer = delegate (Stream stream)
                        {
                            var chunkSize = 131072L;
                            var totalLength = 0L;

                            while (totalLength < fileSize)
                            {
                                if ((fileSize - totalLength) < chunkSize)
                                {
                                    chunkSize = (fileSize - totalLength);
                                }

                                byte[] bytestream = new byte[chunkSize];
                                fileReader.Read(bytestream, 0, (int)chunkSize);
                                stream.Write(bytestream, 0, (int)chunkSize);
                                
                                totalLength += chunkSize;
                                this.uploadedBytes += chunkSize;
                                this.helper.SetCompletedBytes(this.uploadedBytes.ToString());
                            }
                        },
                        FileName = upload_path,
                        ContentLength = fileSize,
                        ContentType = null
                    });
                    this.helper.SetJobStatus(UploadStatus.UPLOAD_STATUS_RUNNING);
                    var response = this.client.Execute<Post>(request);
                    bool error = false;
                    if (response.ErrorException != null)
                    {
                        error = true;
                    }
                    else if (response.StatusCode != HttpStatusCode.OK)
                    {
                        error = true;
                        this.helper.SetJobErrorCode(UploadErrorCodes.UPLOAD_CLIENT_ERROR);
                        this.helper.SetCustomProperty("error_status", response.StatusCode.ToString());
                    }
                    else if (response.Data == null || response.Data.post_id == "")
                    {
                        error = true;
                    }
                    else
                    {
                        this.helper.SetCustomProperty("post_id", response.Data.post_id);
                    }

                    if (!error)
                    {
                        this.helper.SetCustomProperty("completed_url", string.Format("https://www.facebook.com/{0}", response.Data.id));
                        this.helper.SetJobStatus(UploadStatus.UPLOAD_STATUS_COMPLETED);
                    }
                    else
                    {
                        this.helper.SetJobStatus(UploadStatus.UPLOAD_STATUS_ERROR);
                    }

                }
            }
        }

        public void UploadVideo(string jobId)
        {    
            this.helper = new UploadJobHelper(jobId);
            this.helper.StatusChanged += this.Helper_StatusChanged;

            string title;
            string description;
            string privacy;
            string upload_path;
            this.helper.GetUploadInfo(out title, out description, out privacy, out upload_path);

            bool resume = false;
            VideoChunk chunk = new VideoChunk();
            try
            {
                chunk.upload_session_id = long.Parse(this.helper.GetCustomProperty("upload_session_id"));
                chunk.video_id = long.Parse(this.helper.GetCustomProperty("video_id"));
                chunk.start_offset = long.Parse(this.helper.GetCustomProperty("start_offset"));
                chunk.end_offset = long.Parse(this.helper.GetCustomProperty("end_offset"));
                resume = true;
            }
            catch
            {
                resume = false;
            }

            var user = this.GetUser();
            if (user != null)
            {
                this.helper.SetJobStatus(UploadStatus.UPLOAD_STATUS_RUNNING);

                var info = new FileInfo(upload_path);
                var fileSize = info.Length;
                this.uploadedBytes = 0;

                var error = false;
                if (!resume)
                {
                    var request = this.GetRequest(Method.POST);
                    request.Resource = "/" + user.id + "/videos";
                    request.AddParameter("upload_phase", "start");
                    request.AddParameter("file_size", fileSize);

                    var response = this.client.Execute<VideoChunk>(request);
                    if (response.ErrorException != null)
                    {
                        error = true;
                    }
                    else if (response.StatusCode != HttpStatusCode.OK)
                    {
                        error = true;
                        this.helper.SetCustomProperty("error_status", response.StatusCode.ToString());
                    }

                    if (error)
                    {
                        this.helper.SetJobStatus(UploadStatus.UPLOAD_STATUS_ERROR);
                    }

                    chunk = response.Data;
                }

                bool done = false;
                while (!error && !done)
                {
                    var newChunk = this.UploadVideoChunk(user, chunk, upload_path);
                    if (newChunk == null)
                    {
                        error = true;
                    }
                    else
                    {
                        newChunk.upload_session_id = chunk.upload_session_id;
                        newChunk.video_id = chunk.video_id;
                        if (newChunk.start_offset == newChunk.end_offset)
                        {
                            done = true;
                        }

                        chunk = newChunk;
                    }
                }

                if (!error && done)
                {
                    var request = this.GetRequest(Method.POST);
                    request.Resource = "/" + user.id + "/videos";
                    request.AddParameter("title", title);
                    request.AddParameter("upload_session_id", chunk.upload_session_id);
                    request.AddParameter("upload_phase", "finish");
                    var response = this.client.Execute<VideoPost>(request);
                    if (response.ErrorException != null)
                    {
                        error = true;
                    }
                    else if (response.StatusCode != HttpStatusCode.OK)
                    {
                        error = true;
                        this.helper.SetCustomProperty("error_status", response.StatusCode.ToString());
                    }
                    else if (response.Data == null || !response.Data.success)
                    {
                        error = true;
                    }

                    if (!error)
                    {
                        this.helper.SetCustomProperty("completed_url", string.Format("https://www.facebook.com/{0}", chunk.video_id));
                        this.helper.SetJobStatus(UploadStatus.UPLOAD_STATUS_COMPLETED);
                    }
                    else
                    {
                        this.helper.SetJobStatus(UploadStatus.UPLOAD_STATUS_ERROR);
                    }
                }
                else
                {
                    this.helper.SetJobStatus(UploadStatus.UPLOAD_STATUS_ERROR);
                }
            }
        }

        private void Helper_StatusChanged(object sender, UploadStatus e)
        {
            if ((UploadStatus.UPLOAD_STATUS_CANCELED == e) ||
                (UploadStatus.UPLOAD_STATUS_PAUSED == e) ||
                (UploadStatus.UPLOAD_STATUS_CREATED == e))
            {
                // cancelling this from a thread when chunk upload is blocked
                // is safest by just exiting the client..
                Environment.Exit(0);
            }
        }

        public VideoChunk UploadVideoChunk(User user, VideoChunk chunk, string file)
        {
            VideoChunk newChunk = null;

            if (chunk == null)
            {
                return null;
            }

            this.helper.SetCustomProperty("upload_session_id", chunk.upload_session_id.ToString());
            this.helper.SetCustomProperty("video_id", chunk.video_id.ToString());
            this.helper.SetCustomProperty("start_offset", chunk.start_offset.ToString());
            this.helper.SetCustomProperty("end_offset", chunk.end_offset.ToString());

            FileStream fileStreamReader = new FileStream(file, FileMode.Open, FileAccess.Read);
            long fileSize = fileStreamReader.Length;
            fileStreamReader.Seek(chunk.start_offset, SeekOrigin.Begin);
            long chunkSize = chunk.end_offset - chunk.start_offset;
            this.uploadedBytes = chunk.start_offset;

            using (BinaryReader fileReader = new BinaryReader(fileStreamReader)) {

                var request = this.GetRequest(Method.POST);
                request.Resource = "/" + user.id + "/videos";
                request.AddParameter("upload_phase", "transfer");
                request.AddParameter("start_offset", chunk.start_offset);
                request.AddParameter("upload_session_id", chunk.upload_session_id);
                request.Files.Add(new FileParameter
                {
                    Name = "video_file_chunk",
                    Writer = delegate (Stream stream)
                    {
                        var writeSize = 131072L;
                        var totalLength = 0L;

                        while (totalLength < chunkSize)
                        {
                            if ((chunkSize - totalLength) < writeSize)
                            {
                                writeSize = (chunkSize - totalLength);
                            }

                            byte[] bytestream = new byte[writeSize];
                            fileReader.Read(bytestream, 0, (int)writeSize);
                            stream.Write(bytestream, 0, (int)writeSize);
                            
                            totalLength += writeSize;
                            this.uploadedBytes += writeSize;
                            this.helper.SetCompletedBytes(this.uploadedBytes.ToString());
                        }
                    },
                    FileName = file,
                    ContentLength = chunkSize,
                    ContentType = null
                });
                
                var response = this.client.Execute<VideoChunk>(request);
                bool error = false;
                if (response.ErrorException != null)
                {
                    error = true;
                }
                else if (response.StatusCode != HttpStatusCode.OK)
                {
                    error = true;
                    // FB may send a 400 error AND what to do with the video
                    if ((response.StatusCode == HttpStatusCode.BadRequest) &&
                        (response.Data != null) && (response.Data.error != null) &&
                        (response.Data.error.error_data != null))
                    {
                        newChunk = response.Data.error.error_data;
                        error = false;
                    }
                    this.helper.SetCustomProperty("error_status", response.StatusCode.ToString());
                }
                else if (response.Data == null)
                {
                    error = true;
                }
                else
                {
                    newChunk = response.Data;
                }

                if (error)
                {
                    this.helper.SetJobErrorCode(UploadErrorCodes.UPLOAD_CLIENT_ERROR);
                }
            }
            
            return newChunk;
        }

        public string GetLiveVideoId()
        {
            var liveVideoIdObj = Registry.GetValue("HKEY_CURRENT_USER\\Software\\LANLETRA\\DVR",
                "FacebookLiveVideoID", "");
            var liveVideoId = (string)liveVideoIdObj;
            return liveVideoId;
        }

        public LiveVideo GetLiveVideo(string liveVideoId)
        {
            var request = this.GetRequest(Method.GET);
            request.Resource = liveVideoId;
            request.AddParameter("fields", "title,description,live_views,permalink_url,embed_html,video");
            var response = this.client.Execute<LiveVideo>(request);
            return response.Data;
        }

        public LiveVideoComments GetLiveVideoComments(string liveVideoId)
        {
            var request = this.GetRequest(Method.GET);
            request.Resource = liveVideoId + "/comments";
            request.AddParameter("order", "reverse_chronological");
            var response = this.client.Execute<LiveVideoComments>(request);
            return response.Data;
        }

        public LiveVideoLikes GetLiveVideoLikes(string liveVideoId)
        {
            var request = this.GetRequest(Method.GET);
            request.Resource = liveVideoId + "/likes";
            request.AddParameter("summary", "total_count");

            var response = this.client.Execute<LiveVideoLikes>(request);

            return response.Data;
        }

        public LiveVideoReactions GetLiveVideoReactions(string liveVideoId)
        {
            var request = this.GetRequest(Method.GET);
            request.Resource = liveVideoId + "/reactions";
            request.AddParameter("summary", "total_count,viewer_reaction");
            var response = this.client.Execute<LiveVideoReactions>(request);
            return response.Data;
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                if (args.Length > 0)
                {
                    if (String.Equals("get_stream_connection", args[0]))
                    {
                        // the arg is for getting the current stream connection
                        var client = new FacebookRestClient();
                        var user = client.GetUser();
                        if (client.CreateLiveVideo(user))
                        {
                            // we have a stream connection
                            DVRShared.SendMessageToDVR(33928, (IntPtr)3, (IntPtr)0);
                        }
                    }
                    else if (String.Equals("get_chat", args[0]))
                    {
                        // the arg is for getting the current chat
                        using (RunningClientChecker checker = new RunningClientChecker("get_chat"))
                        {
                            // if we are the first client
                            // get chat forever as there can only be one chat running
                            if (checker.IsRunning() == false)
                            {
                                GetChat();
                            }
                        }
                    }
                    else if (String.Equals("get_stream_details", args[0]))
                    {                        
                        // the arg is for getting the current stream details
                        var client = new FacebookRestClient();
                        var liveVideoId = client.GetLiveVideoId();
                        var video = client.GetLiveVideo(liveVideoId);
                        if (video != null)
                        {
                            var strStreamUrl = "";
                            // any account i.e. page video/streams have a huge embed tag html
                            // this parses the src url out of it
                            var strEmbedHTML = video.embed_html;
                            var strRegex = "src\\s*=\\s*(?:[\"'](?<1>[^\"']*)[\"']|(?<1>\\S+))";
                            if (strEmbedHTML.Length > 0)
                            {
                                Match m = Regex.Match(strEmbedHTML, strRegex, RegexOptions.IgnoreCase);
                                if (m.Success)
                                {
                                    strStreamUrl = m.Groups[1].Value;
                                }
                            }
                            Registry.SetValue("HKEY_CURRENT_USER\\Software\\LANLETRA\\DVR",
                                "FacebookStreamUrl", strStreamUrl);

                            // note, we only update the title if its passed
                            var strStreamTitle = String.Empty;
                            if (video.title != null)
                            {
                                strStreamTitle = video.title;
                                Registry.SetValue("HKEY_CURRENT_USER\\Software\\LANLETRA\\DVR",
                                    "FacebookStreamTitle", strStreamTitle);
                            }
                            // note, we only update the desc if its passed
                            var strStreamDesc = String.Empty;
                            if (video.description != null)
                            {
                                strStreamDesc = video.description;
                                Registry.SetValue("HKEY_CURRENT_USER\\Software\\LANLETRA\\DVR",
                                    "FacebookStreamDesc", strStreamDesc);
                            }
                        }
                    }
                    else
                    {
                        // uploads i.e. not getting stream connection details
                        string sType = null;
                        string sJob = null;
                        var cArgs = CommandLine.Parse(args);
                        if (cArgs.ArgPairs.ContainsKey("type"))
                        {
                            sType = cArgs.ArgPairs["type"];
                        }
                        if (cArgs.ArgPairs.ContainsKey("job"))
                        {
                            sJob = cArgs.ArgPairs["job"];
                        }

                        if ("upload_video" == sType)
                        {
                            var client = new FacebookRestClient();
                            client.UploadVideo(sJob);
                        }
                        else if ("upload_image" == sType)
                        {
                            var client = new FacebookRestClient();
                            client.UploadImage(sJob);
                        }
                    }
                }
            }
            catch (Exception) {
                // swallow exceptions
            }
        }

        static void GetChat()
        {
            bool done = false;
            var client = new FacebookRestClient();
            var liveVideoId = client.GetLiveVideoId();
            if (String.IsNullOrEmpty(liveVideoId))
            {
                done = true; // dont do anything
            }

            HashSet<string> existingIDs = new HashSet<string>();

            while (!done)
            {
                LiveVideoComments comments = client.GetLiveVideoComments(liveVideoId);

                List<Comment> newComments = new List<Comment>();
                // delta, look at all new ids to see if we have these already
                foreach (var comment in comments.data)
                {
                    if (!existingIDs.Contains(comment.id))
                    {
                        existingIDs.Add(comment.id);
                        newComments.Add(comment);

                        // if we aggregate more than 20 chats at one time
                        // we may as well let the next loop run
                        if (newComments.Count == 20)
                        {
                            break;
                        }
                    }
                }

                int i = 0;
                DVRShared.CHATCOPYSTRUCT cs = new DVRShared.CHATCOPYSTRUCT();
                cs.NumOfChats = 0;
                cs.Chats = new DVRShared.CHATSTRUCT[20];

                var liveVideo = client.GetLiveVideo(liveVideoId);
                if (liveVideo != null)
                {
                    cs.Viewers = (int)liveVideo.live_views;
                }

                foreach (var comment in newComments)
                {
                    // note, reverse filling so most recent is last
                    int index = newComments.Count - i - 1;
                    cs.Chats[index] = new DVRShared.CHATSTRUCT(comment.from.name, comment.message, "", false, false);
                    cs.NumOfChats++;
                    i++;
                }

                int size = Marshal.SizeOf(typeof(DVRShared.CHATCOPYSTRUCT)) + (cs.NumOfChats * Marshal.SizeOf(typeof(DVRShared.CHATSTRUCT)));
                IntPtr structMemPtr = Marshal.AllocCoTaskMem(size);
                Marshal.StructureToPtr(cs, structMemPtr, false);

                DVRShared.COPYDATASTRUCT cds = new DVRShared.COPYDATASTRUCT();
                cds.dwData = (IntPtr)0;
                cds.cbData = size;
                cds.lpData = structMemPtr;

                // send the message to both CN and the DVR
                // if neither responds, both are closed
                IntPtr CNRet = DVRShared.SendMessageCopyDataToCN((IntPtr)33936, cds);
                IntPtr DVRRet = DVRShared.SendMessageCopyDataToDVR((IntPtr)33936, cds);
                if ((DVRRet == (IntPtr)0) && (CNRet == (IntPtr)0))
                {
                    done = true;
                }

                Thread.Sleep(1000);
            }
        }
    }
}
