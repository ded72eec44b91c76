// Stand-in for the DVR's upload jobs: writes a job as the DVR does, starts FacebookClient.exe for it as the
// DVR does, and prints the job's values when the client ends.
// Usage: mono Dvr.exe upload_video|upload_image <file> [title]
//        mono Dvr.exe pause|cancel <job>
//        mono Dvr.exe resume <job>
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

class Dvr
{
    static void Main(string[] args)
    {
        var job = args[1];
        if (args[0] == "pause" || args[0] == "cancel")
        {
            new UploadJobHelper(job).SetJobStatus(args[0] == "pause"
                ? UploadStatus.UPLOAD_STATUS_PAUSED : UploadStatus.UPLOAD_STATUS_CANCELED);
            return;
        }
        if (args[0] != "resume")
        {
            using (var uploads = Registry.CurrentUser.CreateSubKey(UploadJobHelper.UploadsKey))
            {
                job = (uploads.GetSubKeyNames().Select(int.Parse).DefaultIfEmpty(0).Max() + 1).ToString();
            }
            using (var key = Registry.CurrentUser.CreateSubKey(UploadJobHelper.UploadsKey + "\\" + job))
            {
                key.SetValue("title", args.Length > 2 ? args[2] : Path.GetFileName(args[1]));
                key.SetValue("description", "");
                key.SetValue("privacy", "SELF");
                key.SetValue("upload_path", Path.GetFullPath(args[1]));
                key.SetValue("status", (int)UploadStatus.UPLOAD_STATUS_CREATED, RegistryValueKind.DWord);
            }
            Console.WriteLine("job=" + job);
        }

        // only videos pause and resume
        var type = args[0] == "resume" ? "upload_video" : args[0];
        var client = Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FacebookClient.exe"),
            "--type=" + type + " --job=" + job);
        client.WaitForExit();

        var jobKey = UploadJobHelper.UploadsKey + "\\" + job;
        foreach (var keyName in new[] { jobKey, jobKey + "\\Properties" })
        {
            using (var key = Registry.CurrentUser.OpenSubKey(keyName))
            {
                foreach (var name in key?.GetValueNames() ?? new string[0])
                {
                    var value = key.GetValue(name);
                    Console.WriteLine("{0}={1}", name, name == "status" ? (UploadStatus)value
                        : name == "error_code" ? (UploadErrorCodes)value : value);
                }
            }
        }
    }
}
