using System;
using System.Threading;
using Microsoft.Win32;

// The upload job that the DVR writes for a client: key Uploads\<job> of the DVR's key, with its title,
// description, privacy, upload_path, status and error_code; completed_bytes and the custom properties
// go to its subkey Properties. Each call opens the key, reads or writes and closes it: under Mono a key
// left open is cached in the process, and one process's write to a key while another holds it open is
// lost, so what the client writes often stays out of the key that the DVR writes.
public class UploadJobHelper
{
    public const string UploadsKey = "Software\\LANLETRA\\DVR\\Uploads";
    private readonly string jobKey;
    private readonly string propertiesKey;

    // raised when the job's status changes, whoever wrote it; a background thread polls
    public event EventHandler<UploadStatus> StatusChanged;

    public UploadJobHelper(string jobId)
    {
        this.jobKey = UploadsKey + "\\" + jobId;
        this.propertiesKey = this.jobKey + "\\Properties";

        var status = this.GetJobStatus();
        var watcher = new Thread(() =>
        {
            while (true)
            {
                Thread.Sleep(100);
                var newStatus = this.GetJobStatus();
                if (newStatus != status)
                {
                    status = newStatus;
                    this.StatusChanged?.Invoke(this, status);
                }
            }
        });
        watcher.IsBackground = true;
        watcher.Start();
    }

    public void GetUploadInfo(out string title, out string description, out string privacy, out string upload_path)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(this.jobKey))
        {
            title = (string)key.GetValue("title", "");
            description = (string)key.GetValue("description", "");
            privacy = (string)key.GetValue("privacy", "");
            upload_path = (string)key.GetValue("upload_path", "");
        }
    }

    private UploadStatus GetJobStatus()
    {
        using (var key = Registry.CurrentUser.OpenSubKey(this.jobKey))
        {
            return (UploadStatus)(int)(key?.GetValue("status", 0) ?? 0);
        }
    }

    public void SetJobStatus(UploadStatus status)
    {
        this.SetValue(this.jobKey, "status", (int)status);
    }

    public void SetJobErrorCode(UploadErrorCodes errorCode)
    {
        this.SetValue(this.jobKey, "error_code", (int)errorCode);
    }

    public void SetCompletedBytes(string completedBytes)
    {
        this.SetCustomProperty("completed_bytes", completedBytes);
    }

    public void SetCustomProperty(string name, string value)
    {
        this.SetValue(this.propertiesKey, name, value);
    }

    // null for a property not set
    public string GetCustomProperty(string name)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(this.propertiesKey))
        {
            return (string)key?.GetValue(name);
        }
    }

    private void SetValue(string keyName, string name, object value)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(keyName))
        {
            key.SetValue(name, value);
        }
    }
}
