using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    /// <summary>
    /// Lance un outil externe (ImageMagick, qpdf, tar…) sans fenêtre, sorties redirigées, et rend
    /// son code de sortie. La sortie d’erreur (ou, à défaut, la sortie standard) revient dans
    /// diagnostic, limitée à 600 caractères. L’annulation tue le processus et lève l’exception.
    /// </summary>
    internal static class MediaToolProcess
    {
        internal static int Run(string executable, string arguments, CancellationToken token,
            Action<string> lines, out string diagnostic, Action<ProcessStartInfo> configure)
        {
            token.ThrowIfCancellationRequested();
            ProcessStartInfo start = new ProcessStartInfo(executable, arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            if (configure != null) configure(start);
            using (Process process = Process.Start(start))
            using (token.Register(() => { try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } }))
            {
                // Stderr is drained in the background while stdout is read here, so neither pipe
                // can fill up and stall the tool.
                Task<string> error = process.StandardError.ReadToEndAsync();
                StringBuilder output = new StringBuilder(); string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    if (lines != null) lines(line);
                    else if (output.Length < 4096) output.AppendLine(line);
                }
                process.WaitForExit();
                // A killed process reports cancellation rather than its exit code.
                token.ThrowIfCancellationRequested();
                string trace = error.GetAwaiter().GetResult().Trim();
                if (trace.Length == 0) trace = output.ToString().Trim();
                diagnostic = trace.Substring(0, Math.Min(trace.Length, 600));
                return process.ExitCode;
            }
        }
    }
}
