/*
 * Downloads one tool package to a new file and accepts it only when the response ended on an
 * expected GitHub https host and its length is exactly the expected number of bytes. The
 * cancellation token both aborts the web request and is checked between blocks, and a cancelled
 * request surfaces as OperationCanceledException. Whatever goes wrong after the file is created,
 * the finally block tries to delete the partial file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace ExplorateurPlus
{
    /// <summary>
    /// Téléchargement des paquets des outils externes (qpdf, ImageMagick) publiés sur GitHub.
    /// </summary>
    internal static class QpdfTool
    {
        /// <summary>
        /// Downloads url into file (created new) over https from GitHub only. The size must be
        /// exactly expectedBytes; the caller checks the hash before extracting anything.
        /// </summary>
        internal static void DownloadPackage(string url, string file, long expectedBytes, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // OR-ing adds TLS 1.2 to the process-wide enabled protocols without removing any
            // already set.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "Browser++/" + ApplicationVersion.Current; request.Timeout = 30000;
            // created stays false when CreateNew fails because the file already exists, so an
            // existing file is not deleted here; complete is set only after every check has
            // passed.
            bool created = false, complete = false;
            try
            {
                using (token.Register(request.Abort))
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // The final address after redirects must still be a GitHub host.
                    if (response.ResponseUri.Scheme != "https" || !new[] { "github.com", "release-assets.githubusercontent.com", "objects.githubusercontent.com" }.Contains(response.ResponseUri.Host, StringComparer.OrdinalIgnoreCase))
                        throw new IOException("Unexpected download origin.");
                    using (Stream source = response.GetResponseStream())
                    using (FileStream target = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
                    {
                        created = true;
                        byte[] buffer = new byte[65536]; int n; long total = 0;
                        while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            total += n;
                            // Checked before writing: with 1000 bytes expected, blocks of 600 and
                            // 600 reach 1200 and throw before the second block is written.
                            if (total > expectedBytes) throw new IOException(BackupUi.T("Téléchargement trop volumineux.", "Download too large."));
                            target.Write(buffer, 0, n);
                        }
                        if (total != expectedBytes) throw new IOException(BackupUi.T("Téléchargement incomplet.", "Incomplete download."));
                        // Flush(true) pushes the data through to the disk before the file counts
                        // as complete.
                        target.Flush(true);
                    }
                }
                complete = true;
            }
            catch (WebException) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
            finally { if (created && !complete) { try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
        }
    }
}
