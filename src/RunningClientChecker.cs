using System;
using System.IO;
using System.Reflection;

// tells whether another process of the same client already holds a name, e.g. "get_chat";
// a lock on a file in the temp folder holds across processes under Mono and on Windows
public class RunningClientChecker : IDisposable
{
    private FileStream lockFile;
    private bool isRunning;

    public RunningClientChecker(string name)
    {
        var path = Path.Combine(Path.GetTempPath(),
            Assembly.GetEntryAssembly().GetName().Name + "_" + name + ".lock");
        this.lockFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try
        {
            this.lockFile.Lock(0, 1);
        }
        catch (IOException)
        {
            this.isRunning = true;
        }
    }

    public bool IsRunning()
    {
        return this.isRunning;
    }

    public void Dispose()
    {
        this.lockFile.Dispose();
    }
}
