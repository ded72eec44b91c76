using System.Collections.Generic;

public class CommandLine
{
    // each name=value argument, the name without its leading -, -- or /
    public Dictionary<string, string> ArgPairs { get; } = new Dictionary<string, string>();

    public static CommandLine Parse(string[] args)
    {
        var commandLine = new CommandLine();
        foreach (var arg in args)
        {
            var index = arg.IndexOf('=');
            if (index > 0)
            {
                commandLine.ArgPairs[arg.Substring(0, index).TrimStart('-', '/')] = arg.Substring(index + 1);
            }
        }

        return commandLine;
    }
}
