/*
 * Downloads, verifies and installs a per-user FFmpeg and FFprobe build, and asks the user whether
 * to do so. OfferAsync reads the saved choice, shows a Yes/No/Later dialog, then on a background
 * task fetches the checksum, then the archive, through Download. InstallArchive checks the archive
 * against that hash and unpacks it into a fresh build folder. ManagedExecutable later picks the
 * newest finished build folder. Two static flags shared across calls stop the offer from repeating
 * within a process and stop a second install from starting while one runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
namespace ExplorateurPlus
{
    /// <summary>
    /// Holds no instance state; the only mutable state is the two static flags, touched from
    /// OfferAsync on the UI thread.
    /// </summary>
    public static class FfmpegSetup
    {
        public const string DownloadUrl="https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";
        /// <summary>
        /// The checksum sits beside the archive; Download uses an exact match against this value to
        /// choose the smaller size cap.
        /// </summary>
        public const string ChecksumUrl=DownloadUrl+".sha256";
        /// <summary>
        /// offered limits the unforced prompt to once per process; working blocks re-entry and
        /// keeps the progress window open while an install runs.
        /// </summary>
        static bool offered,working;
        public static string ToolsRoot {get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BraviNix","Tools","FFmpeg");}}
        public static string ChoiceFile {get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BraviNix","ffmpeg-choice.xml");}}
        public static string ManagedExecutable()
        {
            // Folders are tried newest first by last write time, and a folder counts only when
            // both executables are present. Example: with build-a holding only ffmpeg.exe and an
            // older build-b holding both, build-b's ffmpeg.exe is returned. Missing or unreadable
            // roots yield null.
            try{if(Directory.Exists(ToolsRoot))foreach(string d in Directory.GetDirectories(ToolsRoot,"build-*").OrderByDescending(Directory.GetLastWriteTimeUtc)){string f=Path.Combine(d,"ffmpeg.exe");if(File.Exists(f) && File.Exists(Path.Combine(d,"ffprobe.exe")))return f;}}
            catch(IOException){}catch(UnauthorizedAccessException){}return null;
        }
        public static bool Available()
        {
            // Only needs ffprobe.exe to sit in the same folder as whatever ffmpeg.exe the
            // thumbnail service located.
            string f=ThumbnailService.FindFFmpeg();
            return f!=null && File.Exists(Path.Combine(Path.GetDirectoryName(f),"ffprobe.exe"));
        }
        public static string InstallArchive(string zip,string expectedHash,string root,CancellationToken token)
        {
            // A null or malformed hash fails the pattern before any hashing, so an empty regex
            // match from a bad checksum file is rejected here.
            if(!Regex.IsMatch(expectedHash ?? "","^[0-9a-fA-F]{64}$") || !BackupPaths.HashFile(zip,token).Equals(expectedHash,StringComparison.OrdinalIgnoreCase))
                throw new IOException(BackupUi.T("L’empreinte du téléchargement FFmpeg est incorrecte. Rien n’a été installé.","The FFmpeg download checksum is invalid. Nothing was installed."));
            root=BackupPaths.Normalize(root);CopyEngine.CheckNoLinks(root);Directory.CreateDirectory(root);
            // The folder name is derived from the hash, so the same archive maps to the same
            // folder. Example: a hash starting 3F9A… gives build-3f9a… with its first 20
            // characters lowercased.
            string destination=Path.Combine(root,"build-"+expectedHash.ToLowerInvariant().Substring(0,20));
            // An already complete build for this hash is reused without unpacking again.
            if(File.Exists(Path.Combine(destination,"ffmpeg.exe")) && File.Exists(Path.Combine(destination,"ffprobe.exe")))return destination;
            // Work happens in a uniquely named pending folder so that no build-* folder, which
            // ManagedExecutable scans, ever appears half written.
            string pending=Path.Combine(root,"pending-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(pending);
            try
            {
                using(FileStream source=File.OpenRead(zip)) using(ZipArchive archive=new ZipArchive(source,ZipArchiveMode.Read))
                {
                    foreach(string needed in new[]{"ffmpeg.exe","ffprobe.exe"})
                    {
                        string expectedName = needed;
                        // Backslashes are normalised so either separator style matches a path
                        // ending in /bin/ffmpeg.exe. SingleOrDefault throws if two entries match.
                        ZipArchiveEntry entry=archive.Entries.SingleOrDefault(e=>e.FullName.Replace('\\','/').EndsWith("/bin/"+expectedName,StringComparison.OrdinalIgnoreCase));
                        // The declared entry length is checked first; the copy loop below recounts
                        // the real bytes against the same cap.
                        if(entry==null || entry.Length<2 || entry.Length>367001600L)throw new IOException("Archive FFmpeg incomplète ou trop volumineuse : "+needed);
                        using(Stream read=entry.Open()) using(FileStream write=new FileStream(Path.Combine(pending,needed),FileMode.CreateNew,FileAccess.Write))
                        {
                            byte[] buffer=new byte[1048576];int n;long total=0;
                            while((n=read.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();total+=n;
                                if(total>367001600L)throw new IOException("Archive trop volumineuse.");
                                write.Write(buffer,0,n);
                            }
                            // Flushing to disk before the move means the renamed folder holds
                            // fully written executables.
                            write.Flush(true);
                        }
                    }
                    // Licence and readme files under the size limit are copied alongside the
                    // executables, wherever they sit in the archive.
                    foreach(ZipArchiveEntry legal in archive.Entries.Where(e=>new[]{"LICENSE","LICENSE.txt","COPYING","COPYING.GPLv3","README.txt"}.Contains(Path.GetFileName(e.FullName),StringComparer.OrdinalIgnoreCase) && e.Length<2097152L))
                    {
                        string target=Path.Combine(pending,Path.GetFileName(legal.FullName));
                        // When several entries share a file name, the first one copied is kept and
                        // later ones are skipped.
                        if(!File.Exists(target)) using(Stream read=legal.Open(), write=File.Create(target )) read.CopyTo(write);
                    }
                }
                File.WriteAllText(Path.Combine(pending,"SOURCE.txt"),"FFmpeg / FFprobe Windows build from https://www.gyan.dev/ffmpeg/builds/\r\nProvider linked at https://ffmpeg.org/download.html\r\nArchive: "+DownloadUrl+"\r\nSHA256: "+expectedHash+"\r\nSource and licence information: https://www.gyan.dev/ffmpeg/builds/\r\n");
                // The rename is the commit step: after it the build is visible, and before it
                // nothing under a build-* name exists.
                token.ThrowIfCancellationRequested();Directory.Move(pending,destination);return destination;
            }
            finally{if(Directory.Exists(pending) && BackupPaths.Within(BackupPaths.Normalize(pending),root) && Path.GetFileName(pending).StartsWith("pending-",StringComparison.Ordinal))Directory.Delete(pending,true);}
        }
        static async Task Download(string url,string file,CancellationToken token,IProgress<string> progress)
        {
            // Adds TLS 1.2 to the process-wide protocol set without removing the protocols already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(url);request.UserAgent="Browser++/"+ApplicationVersion.Current;request.Timeout=30000;
            // Cancelling aborts the request, which also ends a response that is still waiting.
            using(token.Register(request.Abort))
            using(HttpWebResponse response=(HttpWebResponse)await request.GetResponseAsync())
            {
                // The check uses the final address after redirects, so a redirect to any host
                // outside the list, or to plain http, aborts the download.
                if(response.ResponseUri.Scheme!="https" || !new[]{"www.gyan.dev","gyan.dev","github.com","release-assets.githubusercontent.com","objects.githubusercontent.com"}.Contains(response.ResponseUri.Host,StringComparer.OrdinalIgnoreCase))
                    throw new IOException("Unexpected download origin.");
                // CreateNew refuses to overwrite, so each target path must be fresh within the
                // workspace.
                using(Stream source=response.GetResponseStream()) using(FileStream file2=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true))
                {
                    byte[] buffer=new byte[65536];int n;long total=0;DateTime last=DateTime.MinValue;
                    while((n=await source.ReadAsync(buffer,0,buffer.Length,token))>0)
                    {
                        // The checksum file gets a far smaller byte cap than the archive.
                        total+=n;if(total>(url==ChecksumUrl?1048576L:524288000L))throw new IOException("Téléchargement trop volumineux.");
                        await file2.WriteAsync(buffer,0,n,token);
                        // Progress text is throttled to at most one report per 250 ms and shown in
                        // megabytes.
                        if(progress!=null && DateTime.UtcNow-last>TimeSpan.FromMilliseconds(250)){last=DateTime.UtcNow;progress.Report(BackupUi.T("Téléchargement FFmpeg : ","Downloading FFmpeg: ")+(total/1048576.0).ToString("0.0")+" Mo");}
                    }
                }
            }
        }
        public static async Task OfferAsync(Window owner,bool force=false)
        {
            // When the tools are already present the method returns; only a forced call shows the
            // confirmation.
            if(working)return;if(Available())
            {
                if(force)MessageBox.Show(owner,BackupUi.T("FFmpeg et FFprobe sont disponibles.","FFmpeg and FFprobe are available."));return;
            }
            // An unreadable or corrupt choice file falls back to a default choice instead of
            // failing.
            FfmpegChoice choice;try{choice=File.Exists(ChoiceFile)?BackupStore.Read<FfmpegChoice>(ChoiceFile):new FfmpegChoice();}catch{choice=new FfmpegChoice();}
            if(!force && (offered || !choice.ShouldOffer(DateTime.UtcNow)))return;offered=true;
            int answer=0;Window dialog=Ui.Dialog(owner,BackupUi.T("Installer FFmpeg ?","Install FFmpeg?"),650);
            StackPanel panel=new StackPanel{Margin=new Thickness(24)};
            panel.Children.Add(Ui.Text(BackupUi.T("FFmpeg et/ou FFprobe ne sont pas disponibles. Ils complètent les miniatures, les informations techniques et la préparation des vidéos incompatibles.","FFmpeg and/or FFprobe are unavailable. They add thumbnails, technical media details and preparation for incompatible videos."),14,"#192C43"));
            panel.Children.Add(Ui.Text(BackupUi.T("Installer FFmpeg et FFprobe pour cet utilisateur ? Téléchargement d’environ 110 Mo depuis gyan.dev, fournisseur proposé par ffmpeg.org. Le chemin système n’est pas modifié.","Install FFmpeg and FFprobe for this user? Downloads about 110 MB from gyan.dev, a provider listed by ffmpeg.org. The system PATH is unchanged."),13,"#64748B"));
            WrapPanel buttons=new WrapPanel();panel.Children.Add(buttons);
            buttons.Children.Add(BackupUi.Button(BackupUi.T("Oui","Yes"),()=>{answer=1;dialog.DialogResult=true;},true));
            buttons.Children.Add(BackupUi.Button(BackupUi.T("Non","No"),()=>{answer=2;dialog.Close();},false));
            buttons.Children.Add(BackupUi.Button(BackupUi.T("Me rappeler plus tard","Remind me later"),()=>{answer=3;dialog.Close();},false));
            dialog.Content=panel;dialog.ShowDialog();
            // Both No and Later store a reminder time seven days ahead; closing the dialog any
            // other way leaves answer at 0 and is saved as Later.
            if(answer!=1){choice.Choice=answer==2?"No":"Later";choice.RemindUtc=DateTime.UtcNow.AddDays(7);try{BackupStore.Write(ChoiceFile,choice);}catch(Exception ex){BackupUi.Error(owner,ex);}return;}
            working=true;Window progress=Ui.Dialog(owner,BackupUi.T("Installation de FFmpeg","FFmpeg installation"),600);
            StackPanel content=new StackPanel{Margin=new Thickness(24)};TextBlock status=Ui.Text("…",14,"#192C43");content.Children.Add(status);
            ProgressBar bar=new ProgressBar{IsIndeterminate=true,Height=8,Margin=new Thickness(0,8,0,16)};content.Children.Add(bar);
            progress.Content=content;
            CancellationTokenSource cancel=new CancellationTokenSource();content.Children.Add(BackupUi.Button("Annuler",cancel.Cancel,false));
            // While working is set, closing the window only requests cancellation; finally clears
            // working before Close so the window can then close.
            progress.Closing+=(s,e)=>{if(working){cancel.Cancel();e.Cancel=true;}};progress.Show();
            string temporary=null,general=TemporaryStorage.GeneralRoot;
            try{temporary=TemporaryStorage.CreateWorkspace(general);
                // Progress is created here on the UI thread, so reports from the background task
                // update the status text on that thread.
                IProgress<string> report=new Progress<string>(s=>status.Text=s);string workspace=temporary;
                await Task.Run(async()=>{
                    string checksum=Path.Combine(workspace,"checksum.txt"),archive=Path.Combine(workspace,"package.zip");
                    // The first 64-digit hex run in the checksum file becomes the expected hash;
                    // if none is found the empty value makes InstallArchive refuse.
                    await Download(ChecksumUrl,checksum,cancel.Token,null);string hash=Regex.Match(File.ReadAllText(checksum),"[0-9a-fA-F]{64}").Value;
                    await Download(DownloadUrl,archive,cancel.Token,report);
                    report.Report(BackupUi.T("Vérification et installation…","Verifying and installing…"));
                    InstallArchive(archive,hash,ToolsRoot,cancel.Token);
                });
                choice=new FfmpegChoice{Choice="Installed"};BackupStore.Write(ChoiceFile,choice);MessageBox.Show(progress,BackupUi.T("FFmpeg et FFprobe sont installés. Les fonctions vidéo sont disponibles sans redémarrage. Actualisez le dossier si nécessaire.","FFmpeg and FFprobe are installed. Video features are available without restarting. Refresh the folder if needed."));
            }catch(Exception ex){if(!cancel.IsCancellationRequested)BackupUi.Error(progress,ex);}
            finally{working=false;progress.Close();try{TemporaryStorage.RemoveWorkspace(general,temporary);}catch(IOException){}catch(UnauthorizedAccessException){}cancel.Dispose();}
        }
    }
}
