namespace FacebookClient
{
    using System.Collections.Generic;
    using RestSharp;

    // Graph API responses, as properties named like the API's JSON fields
    public class User
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class LiveVideo
    {
        public string id { get; set; }
        public string secure_stream_url { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string embed_html { get; set; }
        public long live_views { get; set; }
    }

    public class Post
    {
        public string id { get; set; }
        public string post_id { get; set; }
    }

    public class VideoChunk
    {
        public long upload_session_id { get; set; }
        public long video_id { get; set; }
        public long start_offset { get; set; }
        public long end_offset { get; set; }
        public VideoChunkError error { get; set; }
    }

    public class VideoChunkError
    {
        public VideoChunk error_data { get; set; }
    }

    public class VideoPost
    {
        public bool success { get; set; }
    }

    public class Comment
    {
        public string id { get; set; }
        public string message { get; set; }
        public User from { get; set; }
    }

    public class LiveVideoComments
    {
        public List<Comment> data { get; set; }
    }

    public class LikesSummary
    {
        public long total_count { get; set; }
    }

    public class ReactionsSummary : LikesSummary
    {
        public string viewer_reaction { get; set; }
    }

    public class LiveVideoLikes
    {
        public LikesSummary summary { get; set; }
    }

    public class LiveVideoReactions
    {
        public ReactionsSummary summary { get; set; }
    }

    public class ExtendedRestClient : RestClient
    {
        public ExtendedRestClient(string baseUrl) : base(baseUrl)
        {
        }
    }
}
