using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ExplorateurPlus
{
    /// <summary>The answer to a write that needs administrator rights.</summary>
    internal sealed class PrivilegeDecision
    {
        /// <summary>True when the write goes on with elevation.</summary>
        internal bool Elevate { get; set; }
        internal bool Cancelled { get; set; }
        /// <summary>Why the write does not go on; {0} is the target.</summary>
        internal string Message { get; set; }
        /// <summary>How the rights are obtained (PrivilegeManager.Uac).</summary>
        internal string Strategy { get; set; }
    }

    /// <summary>One file system operation to run with administrator rights.</summary>
    internal sealed class PrivilegedFilesystemRequest
    {
        /// <summary>"rename" is the one operation carried out.</summary>
        internal string Operation { get; set; }
        internal string[] Paths { get; set; }
        internal string DestinationDirectory { get; set; }
        internal string[] NewNames { get; set; }
        /// <summary>The process that asked, for the record.</summary>
        internal int ClientPid { get; set; }
    }

    /// <summary>
    /// Asks before a write on a read-only or protected item, then runs it in a process started
    /// with Windows' user account control (UAC).
    /// </summary>
    internal static class PrivilegeManager
    {
        internal const string Uac = "uac";
        /// <summary>The time an elevated operation may take.</summary>
        private const int TimeoutMilliseconds = 60000;

        internal static Task<PrivilegeDecision> DecideForFilesystemWriteAsync(Window owner, LocalStore store, string[] targets, bool ask)
        {
            string names = string.Join(", ", targets.Select(Desktop.BaseName));
            if (!ask) return Task.FromResult(new PrivilegeDecision { Message = L10n.T("« {0} » demande les droits d’administrateur."), Strategy = Uac });
            MessageBoxResult answer = MessageBox.Show(owner,
                L10n.F(L10n.T("L’élément est protégé ou en lecture seule. Écrire « {0} » avec les droits d’administrateur ?"), names),
                L10n.T("Droits d’administrateur"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            return Task.FromResult(answer == MessageBoxResult.Yes
                ? new PrivilegeDecision { Elevate = true, Strategy = Uac }
                : new PrivilegeDecision { Cancelled = true, Strategy = Uac, Message = L10n.T("Écriture de {0} annulée.") });
        }

        /// <summary>Runs the request elevated; throws when Windows refuses it or it fails.</summary>
        internal static Task ExecuteAsync(PrivilegedFilesystemRequest request)
        {
            if (request.Operation != "rename" || request.Paths == null || request.NewNames == null || request.Paths.Length != request.NewNames.Length)
                throw new NotSupportedException(L10n.T("Opération d’administrateur non prise en charge : ") + request.Operation);
            return Task.Run(() =>
            {
                for (int i = 0; i < request.Paths.Length; i++)
                {
                    PropertyEditor.ValidateName(request.NewNames[i]);
                    string source = request.Paths[i];
                    if (!string.Equals(Path.GetDirectoryName(source), request.DestinationDirectory, StringComparison.OrdinalIgnoreCase))
                        throw new IOException(L10n.T("Le renommage reste dans le dossier de l’élément."));
                    var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                        "/d /c ren \"" + source + "\" \"" + request.NewNames[i] + "\"")
                    { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                    using (Process process = Process.Start(start))
                    {
                        if (!process.WaitForExit(TimeoutMilliseconds)) throw new TimeoutException(L10n.T("L’opération d’administrateur ne répond pas."));
                        if (process.ExitCode != 0) throw new UnauthorizedAccessException(L10n.F(L10n.T("Windows a refusé de renommer {0}."), source));
                    }
                }
            });
        }

        /// <summary>Opens the Windows settings of the strategy, for the user to check them.</summary>
        internal static void OpenAdministratorSettings(string strategy)
        {
            try { Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "UserAccountControlSettings.exe")) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is FileNotFoundException) { }
        }

        internal static string StrategyLabel(string strategy)
        {
            return L10n.T("contrôle de compte d’utilisateur (UAC)");
        }
    }

    internal static class SecureCopyService
    {
        private const int AccessDenied = 5, Cancelled = 1223;

        /// <summary>Whether a write failed because the rights were refused (or the UAC prompt declined).</summary>
        internal static bool IsProtectedFileWrite(Exception error)
        {
            if (error is UnauthorizedAccessException) return true;
            var native = error as Win32Exception;
            if (native != null) return native.NativeErrorCode == AccessDenied || native.NativeErrorCode == Cancelled;
            return error is IOException && (error.HResult & 0xFFFF) == AccessDenied;
        }
    }
}
