/*
 * Starts an external program with its arguments, no window and no shell, then reads its standard
 * output and error while waiting up to 30 seconds. It returns the exit code with the two texts
 * joined. IrqHelper.RestartDevice uses it to run pnputil.
 */
using System.Diagnostics;

namespace PelsaNex.Client.Services;

/// <summary>Runs a Windows tool (powercfg, pnputil, bcdedit) hidden and waits for it.</summary>
internal static class CommandRunner
{
    /// <summary>退出码与输出；启动失败或超时的退出码为 -1，输出为原因。</summary>
    public static (int ExitCode, string Output) Run(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList quotes each entry as needed, so an instance id containing spaces or '&'
            // reaches the tool as one argument.
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            using var proc = Process.Start(psi)!;
            // Both streams start reading before the wait, so a child that fills one pipe buffer
            // cannot stall while the other pipe is still unread.
            var stdout = proc.StandardOutput.ReadToEndAsync();
            var stderr = proc.StandardError.ReadToEndAsync();
            // 30000 ms is 30 seconds; past that the result is -1 and any output read so far is
            // dropped.
            if (!proc.WaitForExit(30000)) return (-1, file + " timeout");
            // Standard output comes first, then standard error, with no separator between them.
            return (proc.ExitCode, stdout.Result + stderr.Result);
        }
        catch (Exception ex)
        {
            return (-1, ex.Message);
        }
    }
}
