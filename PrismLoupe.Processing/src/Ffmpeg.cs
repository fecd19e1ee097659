/*
 * Runs the ffmpeg program found on PATH. The callback gets ffmpeg's standard output to read, or its
 * standard input to write; a non-zero exit throws with the text ffmpeg wrote to standard error.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace PrismLoupe.Processing;

public static class Ffmpeg
{
    public static async Task RunAsync(string[] arguments, bool readOutput, Func<Stream, Task> pipe, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo("ffmpeg")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true,
            RedirectStandardOutput = readOutput, RedirectStandardInput = !readOutput
        };
        foreach (var argument in (string[])["-hide_banner", "-loglevel", "error", "-y", .. arguments]) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("无法启动 ffmpeg。");
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        Exception? failure = null; var killed = false;
        try
        {
            if (readOutput)
            {
                await pipe(process.StandardOutput.BaseStream).ConfigureAwait(false);
                // Output the callback left unread is drained so ffmpeg can finish.
                await process.StandardOutput.BaseStream.CopyToAsync(Stream.Null, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await using (var input = process.StandardInput.BaseStream) await pipe(input).ConfigureAwait(false);
            }
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = exception;
            if (!process.HasExited) { killed = true; process.Kill(true); }
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        }
        var text = await errors.ConfigureAwait(false);
        if (!killed && process.ExitCode != 0) throw new InvalidOperationException($"ffmpeg 运行失败（{process.ExitCode}）：{text.Trim()}", failure);
        if (failure is not null) ExceptionDispatchInfo.Throw(failure);
    }
}
