/*
 * Answers an askpass call by relaying it over a named pipe: the joined arguments go out as one
 * JSON string line, one JSON line comes back, and the decoded secret is printed to standard
 * output. A null reply or any exception sets exit code 1.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace DrariLia.Core;

public static class GitAskPass
{
    public static bool TryRun(string[] args)
    {
        string? pipe = Environment.GetEnvironmentVariable("DRARILIA_ASKPASS_PIPE");
        // Without the variable the call is not handled here, so false is returned; once set, the
        // result is true even after a failure.
        if (string.IsNullOrEmpty(pipe)) return false;
        try
        {
            using NamedPipeClientStream client = new(".", pipe, PipeDirection.InOut);
            client.Connect(5000);
            using StreamReader reader = new(client, System.Text.Encoding.UTF8, false, 1024, true);
            using StreamWriter writer = new(client, new System.Text.UTF8Encoding(false), 1024, true) { AutoFlush = true };
            writer.WriteLine(JsonSerializer.Serialize(string.Join(" ", args)));
            string? line = reader.ReadLine();
            string? secret = line is null ? null : JsonSerializer.Deserialize<string>(line);
            if (secret is null) Environment.ExitCode = 1;
            else
            {
                using StreamWriter output = new(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false));
                output.WriteLine(secret);
            }
        }
        catch { Environment.ExitCode = 1; }
        return true;
    }
}
