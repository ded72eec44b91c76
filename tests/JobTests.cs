using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using FacebookClient;
using Microsoft.Win32;
using Xunit;

// each job run as the DVR runs it: mono FacebookClient.exe as a child process, against the Graph API stand-in
public class JobTests : IClassFixture<GraphApiStandIn>
{
    private const string DVRKey = "Software\\LANLETRA\\DVR";
    private const string CNKey = "Software\\LANLETRA\\CN\\Facebook";
    private readonly GraphApiStandIn graph;

    public JobTests(GraphApiStandIn graph)
    {
        this.graph = graph;
        this.graph.Mark();
        GraphApiStandIn.Windows = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    }

    // the registry as the DVR and CN use it: open, read or write, close
    private static object GetValue(string keyName, string name)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(keyName))
        {
            return key.GetValue(name);
        }
    }

    private static void SetValue(string keyName, string name, object value)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(keyName))
        {
            key.SetValue(name, value);
        }
    }

    private static string Unprotect(object bytes)
    {
        return Encoding.Unicode.GetString(ProtectedData.Unprotect((byte[])bytes, DVRShared.Entropy, DataProtectionScope.CurrentUser));
    }

    private static string Token => Unprotect(GetValue(CNKey, "token"));

    private static string Run(string program, string args)
    {
        var process = GraphApiStandIn.Start(program, args);
        Assert.True(process.WaitForExit(60000));
        return process.StandardOutput.ReadToEnd();
    }

    private static Dictionary<string, string> JobValues(string output)
    {
        return output.Split('\n').Where(line => line.Contains('='))
            .ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1).Trim());
    }

    private static string NewFile(int size)
    {
        var bytes = new byte[size];
        new Random().NextBytes(bytes);
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, bytes);
        return file;
    }

    private static string Md5(string file)
    {
        using (var md5 = MD5.Create())
        {
            return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLower();
        }
    }

    private static string Window(string windowClass)
    {
        var path = Path.Combine(GraphApiStandIn.Windows, windowClass);
        if (!File.Exists(path))
        {
            File.WriteAllText(path, "");
        }
        return File.ReadAllText(path);
    }

    private string CreateLiveVideo(string title)
    {
        SetValue(DVRKey, "FacebookLiveVideoTitle", title);
        SetValue(DVRKey, "FacebookLiveVideoDescription", title + " description");
        SetValue(DVRKey, "FacebookPrivacy", "EVERYONE");
        Run("FacebookClient.exe", "get_stream_connection");
        return (string)GetValue(DVRKey, "FacebookLiveVideoID");
    }

    [Fact]
    public void GetStreamConnectionKeepsTheStreamAndTellsTheDVR()
    {
        Window(DVRShared.DVRWindowClass);
        var id = this.CreateLiveVideo("Connection");

        var request = this.graph.WaitFor("/live_videos");
        Assert.Contains("title=Connection description=Connection description privacy={\"value\":\"EVERYONE\"} -> 200", request);
        var streamUrl = GetValue(DVRKey, "FacebookServer") + "/" + Unprotect(GetValue(DVRKey, "FacebookKey"));
        Assert.EndsWith("{\"id\":\"" + id + "\",\"secure_stream_url\":\"" + streamUrl + "\"}", request);
        Assert.Equal("message 33928, wParam 3, lParam 0\n", Window(DVRShared.DVRWindowClass));
    }

    [Fact]
    public void GetStreamDetailsKeepsThePlayerUrlTitleAndDescription()
    {
        var id = this.CreateLiveVideo("Details");
        Run("FacebookClient.exe", "get_stream_details");

        Assert.Equal(this.graph.Url + "/player/" + id, GetValue(DVRKey, "FacebookStreamUrl"));
        Assert.Equal("Details", GetValue(DVRKey, "FacebookStreamTitle"));
        Assert.Equal("Details description", GetValue(DVRKey, "FacebookStreamDesc"));
    }

    [Fact]
    public void GetChatSendsNewCommentsToBothWindowsUntilTheyClose()
    {
        var id = this.CreateLiveVideo("Chat");
        this.graph.Post("/" + id + "/comments", Token, "Alice", "first");
        this.graph.Post("/" + id + "/comments", Token, "Bob", "second");
        new WebClient().DownloadString(this.graph.Url + "/player/" + id);
        Window(DVRShared.CNWindowClass);
        Window(DVRShared.DVRWindowClass);

        var chat = GraphApiStandIn.Start("FacebookClient.exe", "get_chat");
        var oldestFirst = "WM_COPYDATA 33936: 2 chats, 1 viewers\nAlice: first\nBob: second\n";
        GraphApiStandIn.WaitUntil(() => Window(DVRShared.CNWindowClass).StartsWith(oldestFirst)
            && Window(DVRShared.DVRWindowClass).StartsWith(oldestFirst));

        Assert.True(GraphApiStandIn.Start("FacebookClient.exe", "get_chat").WaitForExit(10000));
        Assert.False(chat.HasExited);

        this.graph.Post("/" + id + "/comments", Token, "Carol", "third");
        var later = "1 chats, 1 viewers\nCarol: third\n";
        GraphApiStandIn.WaitUntil(() => Window(DVRShared.CNWindowClass).Contains(later)
            && Window(DVRShared.DVRWindowClass).Contains(later));
        Assert.Equal(1, Window(DVRShared.CNWindowClass).Split('\n').Count(line => line.Contains("Alice")));

        File.Delete(Path.Combine(GraphApiStandIn.Windows, DVRShared.CNWindowClass));
        File.Delete(Path.Combine(GraphApiStandIn.Windows, DVRShared.DVRWindowClass));
        Assert.True(chat.WaitForExit(10000));
    }

    [Fact]
    public void GetChatWithoutALiveVideoEndsAtOnce()
    {
        SetValue(DVRKey, "FacebookLiveVideoID", "");
        Window(DVRShared.DVRWindowClass);

        Assert.True(GraphApiStandIn.Start("FacebookClient.exe", "get_chat").WaitForExit(10000));
        Assert.Equal("", Window(DVRShared.DVRWindowClass));
    }

    [Fact]
    public void GetLiveVideoLikesAndReactionsGiveTheTotals()
    {
        var id = this.CreateLiveVideo("Likes");
        this.graph.Post("/" + id + "/likes", Token, "Alice");
        this.graph.Post("/" + id + "/likes", Token, "Bob");

        var client = new FacebookRestClient();
        Assert.Equal(2, client.GetLiveVideoLikes(id).summary.total_count);
        Assert.Equal(2, client.GetLiveVideoReactions(id).summary.total_count);
    }

    [Fact]
    public void UploadImageSendsTheFileWhole()
    {
        var file = NewFile(2500);
        var job = JobValues(Run("Dvr.exe", "upload_image " + file + " Photo"));

        var photo = this.graph.WaitFor("photo ");
        var id = photo.Split(' ', ':')[1];
        Assert.EndsWith("2500 bytes, MD5 " + Md5(file), photo);
        Assert.Equal("UPLOAD_STATUS_COMPLETED", job["status"]);
        Assert.EndsWith("_" + id, job["post_id"]);
        Assert.Equal("https://www.facebook.com/" + id, job["completed_url"]);
    }

    [Fact]
    public void UploadVideoSendsTheFileWholeInChunks()
    {
        var file = NewFile(3500);
        var job = JobValues(Run("Dvr.exe", "upload_video " + file + " Video"));

        var video = this.graph.WaitFor("video ");
        Assert.EndsWith("3500 bytes, MD5 " + Md5(file), video);
        Assert.Equal(4, this.graph.NewLines("upload_phase=transfer").Length);
        Assert.Equal("UPLOAD_STATUS_COMPLETED", job["status"]);
        Assert.Equal("https://www.facebook.com/" + video.Split(' ', ':')[1], job["completed_url"]);
    }

    // the DVR writes the status while the client waits for the stand-in's held reply to its first chunk
    private Dictionary<string, string> StopHeldUpload(string file, string command, out string jobId)
    {
        this.graph.Send("hold");
        this.graph.WaitFor("holding the next");
        var dvr = GraphApiStandIn.Start("Dvr.exe", "upload_video " + file + " Held");
        jobId = dvr.StandardOutput.ReadLine().Split('=')[1];
        try
        {
            this.graph.WaitFor("holding the reply");
            Run("Dvr.exe", command + " " + jobId);
            Assert.True(dvr.WaitForExit(10000));
            return JobValues(dvr.StandardOutput.ReadToEnd());
        }
        finally
        {
            this.graph.Send("release");
        }
    }

    [Fact]
    public void UploadVideoPausedByTheDVRResumesFromTheOffsetsItKept()
    {
        var file = NewFile(3500);
        string jobId;
        var job = this.StopHeldUpload(file, "pause", out jobId);
        Assert.Equal("UPLOAD_STATUS_PAUSED", job["status"]);
        Assert.Equal("0", job["start_offset"]);

        // the stand-in has the first chunk and wants the next: its 400 error_data says which
        job = JobValues(Run("Dvr.exe", "resume " + jobId));
        Assert.Contains("\"error_data\":{\"start_offset\":\"1000\"", this.graph.WaitFor("-> 400"));
        Assert.EndsWith("3500 bytes, MD5 " + Md5(file), this.graph.WaitFor("video "));
        Assert.Equal("UPLOAD_STATUS_COMPLETED", job["status"]);
        Assert.False(job.ContainsKey("error_code"));
    }

    [Fact]
    public void UploadVideoCancelledByTheDVREnds()
    {
        string jobId;
        var job = this.StopHeldUpload(NewFile(3500), "cancel", out jobId);
        Assert.Equal("UPLOAD_STATUS_CANCELED", job["status"]);
    }

    [Fact]
    public void UploadWithATokenTheGraphApiDoesNotKnowEndsInError()
    {
        var token = GetValue(CNKey, "token");
        SetValue(CNKey, "token", ProtectedData.Protect(Encoding.Unicode.GetBytes("unknown"), DVRShared.Entropy, DataProtectionScope.CurrentUser));
        try
        {
            var job = JobValues(Run("Dvr.exe", "upload_image " + NewFile(100)));
            Assert.Equal("UPLOAD_STATUS_ERROR", job["status"]);
        }
        finally
        {
            SetValue(CNKey, "token", token);
        }
    }

    [Fact]
    public void CommandLineTakesNameValuePairsWithoutTheirPrefix()
    {
        var args = CommandLine.Parse(new[] { "/type=upload_image", "-job=7", "--url=a=b", "get_chat" }).ArgPairs;

        Assert.Equal(new Dictionary<string, string> { { "type", "upload_image" }, { "job", "7" }, { "url", "a=b" } }, args);
    }
}
