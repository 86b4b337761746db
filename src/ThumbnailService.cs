/*
 * Produces thumbnail bitmaps for files and folders and caches each load as a task, so concurrent
 * requests for the same key share one load. One lock guards the options, the generation counter
 * and the cache. Configure swaps the options, bumps the generation and empties the cache, so loads
 * started under older settings come back null. Each kind of item has its own chain: direct image
 * decoding, album cover files, document thumbnails, ffmpeg frame grabs, then the shell thumbnail.
 * External tools run as hidden processes with time limits and caps on output size.
 */
namespace ExplorateurPlus
{
  using System;
  using System.IO;
  using System.Linq;
  using System.Windows;
  using System.Windows.Media.Imaging;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Threading;
  using System.Threading.Tasks;

  public static class ThumbnailService
  {
    /// <summary>
    /// Guards options, generation and cache. Load work takes it only briefly to compare
    /// generations, never while decoding or running a tool.
    /// </summary>
    private static readonly object gate = new object();
    /// <summary>
    /// Files wait on this semaphore and directories on folderSlots, so each kind runs at most two
    /// loads at once and one kind cannot use up the other's slots.
    /// </summary>
    private static readonly SemaphoreSlim slots = new SemaphoreSlim(2);
    private static readonly SemaphoreSlim folderSlots = new SemaphoreSlim(2);
    /// <summary>
    /// Holds tasks rather than bitmaps. A load that yields null stays cached as a null result until
    /// it is evicted or the cache is cleared. Keys ignore case, as Windows paths do.
    /// </summary>
    private static readonly Dictionary<string, Task<BitmapSource>> cache = new Dictionary<string, Task<BitmapSource>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each load captures this value, and a result is discarded if Configure has changed it in the
    /// meantime.
    /// </summary>
    private static int generation;
    private static ThumbnailOptions options = new ThumbnailOptions();
    public static event Action Changed;

    internal static int CustomFolderIconSize { get { lock (gate) return options.CustomFolderIconSize; } }

    /// <summary>
    /// Returns a copy, so a caller cannot change the shared settings without going through
    /// Configure.
    /// </summary>
    public static ThumbnailOptions Options { get { lock (gate) return options.Copy(); } }

    public static void Configure(ThumbnailOptions settings)
    {
      // A null argument means defaults, and the copy keeps later edits to the caller's object out.
      // Changed is raised after the lock is released, so handlers run without holding gate.
      lock (gate) { options = (settings ?? new ThumbnailOptions()).Copy(); generation++; cache.Clear(); }
      if (Changed != null) Changed();
    }

    /// <summary>
    /// Does not bump the generation, so loads already running still finish for whoever awaits them,
    /// while new requests start fresh loads.
    /// </summary>
    public static void Clear() { lock (gate) cache.Clear(); }

    internal static void RefreshFolderIcons()
    {
      Clear();
      if (Changed != null) Changed();
    }

    internal static Task<BitmapSource> GetFolderIconAsync(FileItem item)
    {
      // The key has no modification time, so a custom folder icon stays cached until Clear or
      // Configure. IsEnabled is not consulted here.
      lock (gate)
        return GetCachedAsync("custom-folder|" + item.FullPath, item, true);
    }

    public static bool IsEnabled(FileItem item) { return IsEnabled(item, Options); }
    static bool IsEnabled(FileItem item, ThumbnailOptions settings)
    {
      if (item == null) return false;
      // A folder's thumbnail comes from a contained image, music file or video, so Documents alone
      // does not enable folders.
      if (item.IsDirectory) return settings.Images || settings.Music || settings.Videos;
      string kind = MediaHints.Kind(item.FullPath);
      if (kind == "Image") return settings.Images;
      if (kind == "Musique") return settings.Music;
      // A .ts file, classed as video, may be a TypeScript source. With Documents on it is enabled
      // even when Videos is off.
      if (kind == "Vidéo") return settings.Videos || (settings.Documents && IsTypeScriptCandidate(item.FullPath));
      return settings.Documents;
    }

    public static Task<BitmapSource> GetAsync(FileItem item)
    {
      lock (gate)
      {
        if (!IsEnabled(item, options)) return Task.FromResult<BitmapSource>(null);
        // The modification ticks make an edited file get a new key. The old entry lingers until it
        // is evicted.
        string key = (item.IsDirectory ? "folder|" : "file|") + item.FullPath + "|" + item.Modified.Ticks;
        return GetCachedAsync(key, item, false);
      }
    }

    static Task<BitmapSource> GetCachedAsync(string key, FileItem item, bool customIcon)
    {
      Task<BitmapSource> value;
      if (cache.TryGetValue(key, out value)) return value;
      // At 128 entries, removes the first completed entry the dictionary enumerates. If none has
      // completed, the default pair's null key falls back to the first key. The removed task keeps
      // running, but later requests for that key start a new load.
      if (cache.Count >= 128) cache.Remove(cache.FirstOrDefault(entry => entry.Value.IsCompleted).Key ?? cache.Keys.First());
      // Captures the current options instance. Configure replaces the reference rather than
      // mutating it, so this snapshot stays consistent for the whole load.
      value = LoadAsync(item, generation, options, customIcon);
      cache[key] = value;
      return value;
    }

    static async Task<BitmapSource> LoadAsync(FileItem item, int version, ThumbnailOptions settings, bool customIcon)
    {
      SemaphoreSlim queue = item.IsDirectory ? folderSlots : slots;
      await queue.WaitAsync().ConfigureAwait(false);
      // Any exception becomes a null result, so a cached task never faults, and the slot is always
      // released.
      try
      {
        Func<BitmapSource> work = () => {
          // Checked before the costly work, which skips it if Configure ran while this load was
          // queued, and again after, which drops a stale result.
          lock (gate) { if (generation != version) return null; }
          BitmapSource result = customIcon ? CustomFolderIcon.Read(item.FullPath) : item.IsDirectory ? ReadFolder(item.FullPath, settings) : Read(item, settings);
          lock (gate) return generation == version ? result : null;
        };
        return await Task.Run(work).ConfigureAwait(false);
      }
      catch (Exception) { return null; }
      finally { queue.Release(); }
    }

    static BitmapSource Read(FileItem item, ThumbnailOptions settings)
    {
      string kind = MediaHints.Kind(item.FullPath);
      if (kind == "Image")
      {
        BitmapSource result = ReadImage(item.FullPath);
        // Formats WPF cannot decode fall back to the shell thumbnail.
        return result ?? ShellThumbnail.Read(item.FullPath);
      }
      if (kind == "Musique")
      {
        string cover = FindAlbumCover(item.FullPath);
        BitmapSource image = cover == null ? null : ReadImage(cover);
        return image ?? ShellThumbnail.Read(item.FullPath);
      }
      if (kind == "Vidéo")
      {
        // For .ts files the document thumbnail is tried first. If it yields null, a video preview
        // follows only when Videos is on.
        BitmapSource document = settings.Documents && IsTypeScriptCandidate(item.FullPath)
          ? DocumentThumbnails.Read(item.FullPath) : null;
        return document ?? (settings.Videos ? VideoPreview(item.FullPath) : null);
      }
      return DocumentThumbnails.Read(item.FullPath);
    }
    static bool IsTypeScriptCandidate(string path)
    {
      return string.Equals(Path.GetExtension(path), ".ts", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks only at files directly inside the folder. The order is folder.jpg/png if either
    /// exists, otherwise image.jpg/png, then the first image, music file and video by name.
    /// </summary>
    static BitmapSource ReadFolder(string directory, ThumbnailOptions settings)
    {
      string folderJpg = Path.Combine(directory, "folder.jpg");
      string folderPng = Path.Combine(directory, "folder.png");
      string imageJpg = Path.Combine(directory, "image.jpg");
      string imagePng = Path.Combine(directory, "image.png");
      bool explicitIcon = File.Exists(folderJpg) || File.Exists(folderPng);
      // When a folder.* file exists but fails to decode, image.jpg/png are not tried here and are
      // also skipped in the scan below.
      var explicitImage = explicitIcon ? (ReadImage(folderJpg) ?? ReadImage(folderPng)) : (ReadImage(imageJpg) ?? ReadImage(imagePng));
      if (explicitImage != null) return explicitImage;
      string image = null, album = null, video = null;
      foreach (string path in Directory.EnumerateFiles(directory))
      {
        string name = Path.GetFileName(path);
        // Skips the per-folder icon file so it never becomes the folder's own preview.
        if (String.Equals(name, ".bravinix-folder-icon.png", StringComparison.OrdinalIgnoreCase)) continue;
        if (explicitIcon && (String.Equals(path, imageJpg, StringComparison.OrdinalIgnoreCase) || String.Equals(path, imagePng, StringComparison.OrdinalIgnoreCase)))
          continue;
        switch (MediaHints.Kind(path))
        {
          // FirstByName keeps the name that sorts lowest, so the choice does not depend on
          // enumeration order.
          case "Image": if (settings.Images) image = FirstByName(image, path); break;
          case "Musique": if (settings.Music) album = FirstByName(album, path); break;
          case "Vidéo": if (settings.Videos) video = FirstByName(video, path); break;
        }
      }
      if (image != null)
      {
        var picture = ReadImage(image) ?? ShellThumbnail.Read(image);
        if (picture != null) return picture;
      }
      if (album != null)
      {
        string cover = FindAlbumCover(album);
        BitmapSource result = cover == null ? null : ReadImage(cover);
        // The "0:v:0" selector in FirstVideoFrame, unlike "0:V:0", includes attached pictures,
        // which is how embedded cover art in audio files reaches ffmpeg.
        result = result ?? ShellThumbnail.Read(album) ?? FirstVideoFrame(album);
        if (result != null) return result;
      }
      return video == null ? null : VideoPreview(video);
    }
    static string FirstByName(string current, string candidate)
    {
      // Example: current "b.jpg" and candidate "A.png" gives "A.png", because the comparison
      // ignores case.
      return current == null || StringComparer.OrdinalIgnoreCase.Compare(candidate, current) < 0 ? candidate : current;
    }

    public static BitmapSource ReadImage(string path) { return ReadImage(path, 256); }

    /// <summary>
    /// Reads the header to get the pixel size, then decodes at a scale capped at 1, so images are
    /// never enlarged. For example, 4000x3000 at size 256 gives scale 0.064 and a 256x192 result.
    /// OnLoad lets the stream close, and Freeze lets the thread-pool result be used on the UI
    /// thread. Any failure returns null.
    /// </summary>
    internal static BitmapSource ReadImage(string path, int size)
    {
      try
      {
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        {
          var decoder = BitmapDecoder.Create(file, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
          var frame = decoder.Frames[0];
          double scale = Math.Min(1, (double)size / Math.Max(frame.PixelWidth, frame.PixelHeight));
          // Rewinds because the first decoder has already read from the stream.
          file.Position = 0;
          var image = new BitmapImage();
          image.BeginInit();
          image.CacheOption = BitmapCacheOption.OnLoad;
          image.DecodePixelWidth = Math.Max(1, (int)Math.Round(frame.PixelWidth * scale));
          image.DecodePixelHeight = Math.Max(1, (int)Math.Round(frame.PixelHeight * scale));
          image.StreamSource = file;
          image.EndInit();
          image.Freeze();
          return image;
        }
      }
      catch (Exception) { return null; }
    }

    /// <summary>
    /// Every stem is tried with every extension before the next stem, so folder.png beats
    /// cover.jpg.
    /// </summary>
    public static string FindAlbumCover(string musicPath)
    {
      string directory = Path.GetDirectoryName(musicPath);
      foreach (string stem in new[] { "folder", "cover", "front", "album" })
        foreach (string extension in new[] { ".jpg", ".jpeg", ".png", ".webp", ".bmp" })
        {
          string path = Path.Combine(directory, stem + extension);
          if (File.Exists(path)) return path;
        }
      try
      {
        // Only the first 64 matches are sorted. Names containing "large" come first (true sorts
        // above false), then names in order.
        string embedded = Directory.EnumerateFiles(directory, "AlbumArt*.jpg").Take(64)
          .OrderByDescending(p => Path.GetFileName(p).IndexOf("large", StringComparison.OrdinalIgnoreCase) >= 0)
          .ThenBy(p => p, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        if (embedded != null) return embedded;
        string album = NativeProperties.Single(musicPath, "System.Music.AlbumTitle").Trim();
        // Falls back to an image whose file name equals the album title, searching at most 512
        // images.
        if (album != "") return Directory.EnumerateFiles(directory).Where(p => MediaHints.Kind(p) == "Image").Take(512)
          .FirstOrDefault(p => string.Equals(Path.GetFileNameWithoutExtension(p), album, StringComparison.OrdinalIgnoreCase));
      }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
      return null;
    }

    /// <summary>
    /// A managed install wins. After it come the System folder, "outils" under the app folder, the
    /// app folder itself and PATH entries. Quoted and relative entries are trimmed or skipped, UNC
    /// paths are ignored, and entries with invalid characters are passed over.
    /// </summary>
    public static string FindFFmpeg()
    {
      string managed = FfmpegSetup.ManagedExecutable();
      if (managed != null) return managed;
      foreach (string raw in new[] { Environment.GetFolderPath(Environment.SpecialFolder.System), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "outils"), AppDomain.CurrentDomain.BaseDirectory }
        .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)))
        try { string dir = raw.Trim().Trim('"'); if (!Path.IsPathRooted(dir)) continue; string path = Path.Combine(dir, "ffmpeg.exe"); if (!path.StartsWith("\\\\", StringComparison.Ordinal) && File.Exists(path)) return path; }
        catch (ArgumentException) { }
      return null;
    }

    /// <summary>
    /// The on-disk cache is checked first. Otherwise up to three seek positions are tried within an
    /// 8-second total budget, each attempt capped at 2.8 seconds. "0:V:0" excludes attached
    /// pictures.
    /// </summary>
    internal static BitmapSource VideoPreview(string path)
    {
      string storedPath = VideoThumbnailCache.EntryPath(path);
      BitmapSource cached = VideoThumbnailCache.Read(storedPath);
      if (cached != null) return cached;
      string ffmpeg = FindFFmpeg();
      if (ffmpeg != null)
      {
        Stopwatch watch = Stopwatch.StartNew();
        double duration = VideoDuration(ffmpeg, path);
        // Example: a 120-second video tries 60, 54 and 66 seconds. A known but tiny duration tries
        // the middle, then the start. An unknown duration tries 10, 25 and 0.
        double[] positions = duration > .15 ? new[] { duration * .5, duration * .45, duration * .55 } : duration > 0 ? new[] { duration * .5, 0 } : new[] { 10.0, 25.0, 0 };
        foreach (double candidate in positions)
        {
          int timeout = 8000 - (int)watch.ElapsedMilliseconds;
          if (timeout <= 0) break;
          BitmapSource image = ReadVideoFrame(ffmpeg, path, candidate, Math.Min(timeout, 2800), "0:V:0");
          if (IsUsefulVideoFrame(image))
          {
            // Saves only when the duration was known and the entry path computed again still
            // matches the one read earlier.
            if (duration > 0 && storedPath == VideoThumbnailCache.EntryPath(path)) VideoThumbnailCache.Save(storedPath, image);
            return image;
          }
        }
      }
      BitmapSource shell = ShellThumbnail.Read(path);
      return IsUsefulVideoFrame(shell) ? shell : null;
    }

    /// <summary>
    /// Used for larger stills. The budget is 15 seconds in total and 8 per attempt, and it falls
    /// back to the 256-pixel preview.
    /// </summary>
    internal static BitmapSource VideoStill(string path, int size)
    {
      string ffmpeg = FindFFmpeg();
      if (ffmpeg != null)
      {
        var watch = Stopwatch.StartNew();
        double duration = VideoDuration(ffmpeg, path);
        double[] positions = duration > 0 ? new[] { duration * .5, duration * .45, duration * .55 }
          : new[] { 10.0, 0 };
        foreach (double candidate in positions)
        {
          int timeout = 15000 - (int)watch.ElapsedMilliseconds;
          if (timeout <= 0) break;
          BitmapSource image = ReadVideoFrame(ffmpeg, path, candidate, Math.Min(timeout, 8000), "0:V:0", size);
          if (IsUsefulVideoFrame(image)) return image;
        }
      }
      return VideoPreview(path);
    }

    /// <summary>
    /// Uses ffprobe beside the ffmpeg executable with a 1.5-second limit and a 1 KB output cap. A
    /// missing tool, failed run, unparsable text, NaN, zero, negative or infinite value all give 0.
    /// NumberStyles.Float accepts the trailing newline.
    /// </summary>
    static double VideoDuration(string ffmpeg, string path)
    {
      string probe = Path.Combine(Path.GetDirectoryName(ffmpeg), "ffprobe.exe");
      if (!File.Exists(probe)) return 0;
      byte[] output = RunThumbnailTool(probe, "-v error -protocol_whitelist file,pipe -show_entries format=duration -of default=nokey=1:noprint_wrappers=1 " + VideoCompatibility.Quote(path), 1500, 1024);
      double duration;
      return output != null && double.TryParse(System.Text.Encoding.ASCII.GetString(output), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out duration) && duration > 0 && !double.IsInfinity(duration) ? duration : 0;
    }

    /// <summary>
    /// Rejects blank or near-black frames. At least 2% of pixels, and at least one, must be mostly
    /// opaque and either bright enough or strongly coloured in one channel. For example, 256x144
    /// needs 737 such pixels.
    /// </summary>
    internal static bool IsUsefulVideoFrame(BitmapSource image)
    {
      if (image == null || image.PixelWidth == 0 || image.PixelHeight == 0) return false;
      var bgra = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
      int stride = bgra.PixelWidth * 4;
      byte[] pixels = new byte[stride * bgra.PixelHeight];
      bgra.CopyPixels(pixels, stride, 0);
      int accepted = Math.Max(1, bgra.PixelWidth * bgra.PixelHeight / 50);
      for (int offset = 0; offset < pixels.Length; offset += 4)
      {
        // BGRA order, with weights approximating Rec. 709 luma scaled by 256.
        int luminance = (pixels[offset + 2] * 54 + pixels[offset + 1] * 183 + pixels[offset] * 19) >> 8;
        int maximum = Math.Max(pixels[offset + 2], Math.Max(pixels[offset + 1], pixels[offset]));
        if (pixels[offset + 3] >= 128 && (luminance >= 28 || maximum >= 64) && --accepted == 0) return true;
      }
      return false;
    }

    public static BitmapSource FirstVideoFrame(string path)
    {
      string ffmpeg = FindFFmpeg();
      return ffmpeg == null ? null : ReadVideoFrame(ffmpeg, path, 0, 8000, "0:v:0");
    }

    static BitmapSource ReadVideoFrame(string executable, string path, double position, int timeout, string stream)
    {
      return ReadVideoFrame(executable, path, position, timeout, stream, 256);
    }

    static BitmapSource ReadVideoFrame(string executable, string path, double position, int timeout, string stream, int size)
    {
      // Seeking goes before -i, and position 0 omits it. The invariant format keeps a dot as the
      // decimal separator.
      string seek = position > 0 ? "-ss " + position.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + " " : "";
      string args = "-hide_banner -loglevel error -nostdin -protocol_whitelist file,pipe -threads 1 "
        + seek + "-i " + VideoCompatibility.Quote(path) + " -map " + stream + " -map_metadata -1 -map_chapters -1 -frames:v 1 -vf "
        + (size > 256 ? "scale='min(" + size + ",iw)':'min(" + size + ",ih)'" : "scale=" + size + ":" + size)
        + ":force_original_aspect_ratio=decrease -threads 1 -c:v png -f image2pipe pipe:1";
      // Large stills may produce much bigger PNG output, so their cap is 48 MB instead of 4 MB.
      byte[] bytes = RunThumbnailTool(executable, args, timeout, size > 256 ? 48 * 1024 * 1024 : 4 * 1024 * 1024);
      if (bytes == null || bytes.Length == 0) return null;
      try
      {
        using (var source = new MemoryStream(bytes, false))
        {
          // OnLoad decodes the bytes fully before the memory stream is disposed.
          var frame = BitmapFrame.Create(source, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
          frame.Freeze();
          return frame;
        }
      }
      catch (Exception) { return null; }
    }

    /// <summary>
    /// Standard error is drained and discarded, and standard output is read on a separate task.
    /// Without this a full pipe could block the child until the time limit ran out. Output above
    /// maxOutput makes the reader return null, and any process still running is killed in finally.
    /// </summary>
    static byte[] RunThumbnailTool(string executable, string arguments, int timeout, int maxOutput)
    {
      var info = new ProcessStartInfo(executable, arguments) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true };
      using (var process = new Process { StartInfo = info })
        try
        {
          var watch = Stopwatch.StartNew();
          if (!process.Start()) return null;
          process.ErrorDataReceived += (sender, args) => { _ = args.Data; };
          process.BeginErrorReadLine();
          var output = Task.Run<byte[]>(() => {
            using (var buffer = new MemoryStream())
            {
              byte[] chunk = new byte[16384];
              int read;
              while ((read = process.StandardOutput.BaseStream.Read(chunk, 0, chunk.Length)) > 0)
              {
                if (buffer.Length + read > maxOutput) return null;
                buffer.Write(chunk, 0, read);
              }
              return buffer.ToArray();
            }
          });
          // Observes a reader fault so its exception is never left unobserved.
          output.ContinueWith(failed => { _ = failed.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
          if (!process.WaitForExit(timeout) || process.ExitCode != 0) return null;
          // The reader gets only what remains of the budget. For example, a 2800 ms limit with
          // exit at 2000 ms leaves 800 ms.
          return output.Wait(Math.Max(0, timeout - (int)watch.ElapsedMilliseconds)) ? output.Result : null;
        }
        catch (Exception) { return null; }
        finally { try { if (!process.HasExited) process.Kill(); } catch (Exception) { } }
    }
  }
}
