/*
 * Turns a network-discovery snapshot into an A4 PDF table drawn with PdfPig. It also writes a JSON
 * twin next to the PDF, and reads that JSON back so the grid can be reloaded. Device rows are
 * classed as phones from their name, host, icon file name and vendor text. That class drives a
 * ring menu, which opens Apple's or Google's find-my-device page in the browser. Custom names and
 * icons live in a list keyed by MAC, or by address when no MAC is known. Icons travel as base64
 * PNG strings that both the JSON and the PDF reuse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ExplorateurPlus
{
    // ===================================================================================
    // Découverte du réseau — grille complète + PDF (icônes inclus) + rechargement.
    //
    // * Icônes proportionnelles au texte : la hauteur des lignes du PDF suit la taille
    //   choisie, et l'icône garde sa cellule entière (aucun rognage).
    // * Sonnerie : un téléphone trouvé sur le réseau (mobile ou appareil Apple/Android
    //   reconnu) reçoit un menu "Faire sonner…" qui ouvre Localiser mon appareil :
    //   Apple (iCloud) ou Google. Un appareil dont l'OS est inconnu reçoit un menu
    //   divisé indiquant la page à utiliser selon l'appareil.
    // * Le PDF embarque chaque icône. Les données sont aussi écrites dans un JSON voisin
    //   pour pouvoir recharger la grille.
    // ===================================================================================
    internal static class LocalNetworkGrid
    {
        /// <summary>
        /// Edit trims names and then cuts them to this length, so a 100-character name keeps only
        /// its first 80 characters.
        /// </summary>
        internal const int MaxNameLength = 80;
        internal const int DefaultIconSize = 24;

        internal const string AppleFindUrl = "https://www.icloud.com/find";
        internal const string AndroidFindUrl = "https://www.google.com/android/find";

        /// <summary>
        /// Only these sizes are accepted: NormalizeIconSize turns any other value, such as 20 or 0,
        /// into DefaultIconSize.
        /// </summary>
        internal static readonly int[] IconSizes = { 16, 24, 32, 48 };

        internal static int NormalizeIconSize(int size)
        {
            return IconSizes.Contains(size) ? size : DefaultIconSize;
        }

        // ------------------------------------------------------------------
        // Reconnaître un téléphone
        // ------------------------------------------------------------------
        internal enum PhoneKind { None, Apple, Android, Unknown }

        /// <summary>
        /// These words are matched as substrings of the lowered, space-padded text built in
        /// DetectPhone, so a host such as "my-iphone" matches "iphone".
        /// </summary>
        private static readonly string[] appleWords = { "iphone", "ipad", "ipod", "apple watch", "applewatch" };
        private static readonly string[] androidWords =
        {
            "android", "galaxy", "pixel", "redmi", "xiaomi", "poco", "oneplus", "oppo",
            "vivo", "realme", "motorola", "moto-", "moto ", "huawei", "honor", "nokia",
            "fairphone", "nothing-phone", "sm-"
        };
        /// <summary>
        /// " tab" and "-tab" need a separator before them; the padding space added in DetectPhone
        /// lets " tab" match at the very start of the name.
        /// </summary>
        private static readonly string[] mobileWords =
        {
            "phone", "téléphone", "telephone", "mobile", "tablet", "tablette", " tab", "-tab", "smartphone", "gsm"
        };

        // Fabricants dont les appareils sont considérés comme Android.
        private static readonly string[] androidVendors =
        {
            "xiaomi", "oneplus", "oppo", "vivo", "realme", "huawei", "honor", "motorola",
            "google", "fairphone", "hmd global", "nothing technology"
        };

        /// <summary>
        /// A null device is never a phone; otherwise the device's own name, host, icon path and
        /// vendor are checked.
        /// </summary>
        internal static PhoneKind DetectPhone(LocalNetworkDevice device)
        {
            if (device == null) return PhoneKind.None;
            return DetectPhone(device.FriendlyName, device.Host, device.IconPath, device.Vendor);
        }

        internal static PhoneKind DetectPhone(string name, string host, string iconPath, string vendorName)
        {
            // The icon's file name counts as text, so an icon saved as "pixel.png" marks the
            // device Android. A path that Path rejects with ArgumentException just adds no words.
            string fileWords = "";
            try { if (!string.IsNullOrEmpty(iconPath)) fileWords = Path.GetFileNameWithoutExtension(iconPath); }
            catch (ArgumentException) { }

            // The spaces around each piece let boundary entries such as " tab" or "moto " match at
            // the start or end of a name.
            string needle = (" " + name + " " + host + " " + fileWords + " ").ToLowerInvariant();
            string vendor = (vendorName ?? "").ToLowerInvariant();

            // Device words win over the vendor, and Apple words are tested before Android words.
            // For example, host "galaxy-tab" returns Android through "galaxy" before any mobile
            // word is looked at.
            if (appleWords.Any(needle.Contains)) return PhoneKind.Apple;
            if (androidWords.Any(needle.Contains)) return PhoneKind.Android;

            bool mobileWord = mobileWords.Any(needle.Contains);
            bool vendorApple = vendor.Contains("apple");
            bool vendorAndroid = androidVendors.Any(vendor.Contains);
            bool unknownVendor = vendor.Contains("privée") || vendor.Contains("private");

            // The vendor decides only when no device word matched: name "salon" with vendor
            // "Xiaomi Communications" gives Android.
            if (vendorApple) return PhoneKind.Apple;
            if (vendorAndroid) return PhoneKind.Android;

            // MAC marquée "privée" ou mot « phone/tablet/mobile » dans le nom :
            // c'est presque toujours un téléphone dont l'adresse a été randomisée.
            if (mobileWord || unknownVendor) return PhoneKind.Unknown;

            // None makes UpdateRingItem collapse the menu item.
            return PhoneKind.None;
        }

        /// <summary>
        /// Menu "Faire sonner" : ouvre la page indiquée par le Tag de l'élément cliqué.
        /// </summary>
        internal static MenuItem CreateRingItem(Func<Window> owner)
        {
            // One handler on the parent serves both the parent and the sub-items that
            // UpdateRingItem adds.
            var item = new MenuItem { Header = BackupUi.T("Faire sonner…", "Ring…") };
            item.Click += (sender, args) =>
            {
                // Click bubbles up from sub-items, so OriginalSource is the item actually clicked
                // and its Tag holds the URL. An untagged parent, as in the split Unknown menu, is
                // ignored.
                var link = args.OriginalSource as MenuItem;
                string url = link == null ? null : link.Tag as string;
                if (string.IsNullOrEmpty(url)) return;
                args.Handled = true;
                // The owner delegate is called only at click time, so it gets the window current
                // at that moment.
                OpenFindPage(owner == null ? null : owner(), url);
            };
            return item;
        }

        internal static void UpdateRingItem(MenuItem item, PhoneKind kind)
        {
            // Clearing first lets the same item be reused for row after row without piling up
            // sub-items.
            item.Items.Clear();
            item.Visibility = kind == PhoneKind.None ? Visibility.Collapsed : Visibility.Visible;
            // Only Apple or Android puts a URL on the parent. For Unknown, the Tag stays null and
            // only the two sub-items open a page.
            item.Tag = kind == PhoneKind.Android ? AndroidFindUrl
                     : kind == PhoneKind.Apple ? AppleFindUrl : null;
            item.ToolTip = kind == PhoneKind.Android
                ? BackupUi.T("Ouvre Localiser mon appareil de Google dans le navigateur : choisis l’appareil puis Faire sonner.", "Opens Google Find My Device in the browser: pick the device, then Play sound.")
                : kind == PhoneKind.Apple
                    ? BackupUi.T("Ouvre Localiser d’Apple (iCloud) dans le navigateur : choisis l’appareil puis Faire sonner.", "Opens Apple Find My (iCloud) in the browser: pick the device, then Play Sound.")
                    : null;
            if (kind != PhoneKind.Unknown) return;

            item.Items.Add(new MenuItem { Header = BackupUi.T("iPhone ou iPad (iCloud)…", "iPhone or iPad (iCloud)…"), Tag = AppleFindUrl });
            item.Items.Add(new MenuItem { Header = BackupUi.T("Android (Google)…", "Android (Google)…"), Tag = AndroidFindUrl });
        }

        internal static void OpenFindPage(Window owner, string url)
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default browser.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                // Without an owner window, a failure to open the page is dropped silently.
                if (owner != null)
                    MessageBox.Show(owner, ex.GetBaseException().Message + Environment.NewLine + url,
                        BackupUi.T("Faire sonner", "Ring"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ------------------------------------------------------------------
        // Noms et icônes personnalisés des appareils
        // ------------------------------------------------------------------
        internal static LocalNetworkName FindName(IEnumerable<LocalNetworkName> names, string mac, string address)
        {
            if (names == null) return null;
            // Entries with neither a name nor an icon are treated as absent.
            var known = names.Where(entry => entry != null
                && (!string.IsNullOrWhiteSpace(entry.Name) || !string.IsNullOrWhiteSpace(entry.IconPath))).ToList();
            if (!string.IsNullOrEmpty(mac))
            {
                // A case-insensitive MAC match takes priority over any address match.
                var byMac = known.FirstOrDefault(entry => string.Equals(entry.Mac, mac, StringComparison.OrdinalIgnoreCase));
                if (byMac != null) return byMac;
            }
            // The address fallback only considers entries without a MAC. This also applies when a
            // MAC was given but no entry has it.
            return known.FirstOrDefault(entry => string.IsNullOrEmpty(entry.Mac)
                && string.Equals(entry.Address, address, StringComparison.OrdinalIgnoreCase));
        }

        internal static void SetName(List<LocalNetworkName> names, string mac, string address, string name)
        {
            // Edit starts from the current entry, so renaming keeps the icon and SetIcon keeps the
            // name.
            Edit(names, mac, address, entry => entry.Name = name);
        }

        internal static void SetIcon(List<LocalNetworkName> names, string mac, string address, string iconPath)
        {
            Edit(names, mac, address, entry => entry.IconPath = iconPath);
        }

        private static void Edit(List<LocalNetworkName> names, string mac, string address, Action<LocalNetworkName> edit)
        {
            // The keys are trimmed so they compare the same way as the stored, trimmed keys.
            mac = (mac ?? "").Trim();
            address = (address ?? "").Trim();
            // If the device now has a MAC but only an address-keyed entry exists, that entry's
            // values carry over. The RemoveAll below then swaps it for a MAC-keyed entry.
            var existing = FindName(names, mac, address);
            var entry = new LocalNetworkName
            {
                Mac = mac, Address = address,
                Name = existing == null ? "" : existing.Name,
                IconPath = existing == null ? "" : existing.IconPath
            };
            edit(entry);
            entry.Name = (entry.Name ?? "").Trim();
            if (entry.Name.Length > MaxNameLength) entry.Name = entry.Name.Substring(0, MaxNameLength);
            entry.IconPath = (entry.IconPath ?? "").Trim();

            // Remplace les entrées existantes de cet appareil.
            names.RemoveAll(item => item != null
                && ((mac.Length > 0 && string.Equals(item.Mac, mac, StringComparison.OrdinalIgnoreCase))
                    || (string.IsNullOrEmpty(item.Mac) && string.Equals(item.Address, address, StringComparison.OrdinalIgnoreCase))));
            // Earlier entries for this MAC, or MAC-less entries for this address, were removed
            // above. An edit that leaves both name and icon empty is therefore not re-added, which
            // deletes the customisation.
            if (entry.Name.Length > 0 || entry.IconPath.Length > 0) names.Add(entry);
        }

        /// <summary>Encode une icône en PNG (48 px max) pour le JSON et le PDF.</summary>
        internal static string EncodeIcon(BitmapSource image)
        {
            if (image == null) return null;
            try
            {
                // Only downscaling happens. A 96×64 image gets scale 0.5 and becomes 48×32, while
                // a 32×32 image is encoded as is.
                double scale = Math.Min(1, 48d / Math.Max(image.PixelWidth, image.PixelHeight));
                BitmapSource source = scale < 1
                    ? (BitmapSource)new TransformedBitmap(image, new ScaleTransform(scale, scale))
                    : image;
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                using (var stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
            catch (Exception) { return null; }
        }

        internal static BitmapSource DecodeIcon(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return null;
            try
            {
                using (var stream = new MemoryStream(Convert.FromBase64String(base64)))
                {
                    // OnLoad decodes everything before the stream is disposed. Freezing then lets
                    // the bitmap be used from other threads.
                    var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    frame.Freeze();
                    return frame;
                }
            }
            catch (Exception) { return null; }
        }

        // ------------------------------------------------------------------
        // Grille rechargeable
        // ------------------------------------------------------------------
        internal static string DefaultFileName(DateTime now)
        {
            // The invariant culture keeps the digits stable. Minute precision means two exports in
            // the same minute get the same default name.
            return "Browser++-" + now.ToString("yyyy-MM-dd-HH-mm", CultureInfo.InvariantCulture) + ".pdf";
        }

        /// <summary>Le JSON jumeau d'un PDF : même nom, données à la place du texte.</summary>
        internal static string DataPath(string pdfPath)
        {
            // Only the extension changes, so the twin sits in the same folder under the same stem.
            return Path.ChangeExtension(pdfPath, ".json");
        }

        /// <summary>Écrit le PDF lisible et sa grille JSON à côté.</summary>
        internal static void Save(string pdfPath, LocalNetworkSnapshot snapshot, string[] headers)
        {
            // Runs before BuildPdf, which is marked NoInlining. That stops its PdfPig references
            // from being resolved when Save itself is compiled, before this call.
            PdfNativeTextSource.InitializePdfAssemblies();
            // Both payloads are built before either file is written, so a failure while building
            // leaves existing files untouched.
            byte[] pdf = BuildPdf(snapshot, headers);
            // The 16 MiB JSON limit matches the size check in Load.
            byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Serialize(snapshot));
            WriteAtomic(pdfPath, pdf);
            WriteAtomic(DataPath(pdfPath), json);
        }

        /// <summary>Relit la grille. Accepte le PDF d'export ou son JSON jumeau.</summary>
        internal static LocalNetworkSnapshot Load(string path)
        {
            // A .pdf path is redirected to its twin; any other extension is read directly as JSON.
            string data = string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)
                ? DataPath(path) : path;
            if (!File.Exists(data))
                throw new FileNotFoundException(BackupUi.T("Ce PDF n’a pas de grille rechargeable à côté de lui (fichier .json du même nom).",
                    "This PDF has no reloadable grid next to it (.json file with the same name)."), data);
            var info = new FileInfo(data);
            // The size is checked before reading, against 16 × 1024 × 1024 = 16,777,216 bytes.
            if (info.Length > 16 * 1024 * 1024) throw new InvalidDataException(BackupUi.T("Fichier de grille trop volumineux.", "Grid file too large."));
            var snapshot = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }
                .Deserialize<LocalNetworkSnapshot>(File.ReadAllText(data, Encoding.UTF8));
            // Besides the exact format marker, a non-null device list is required, since BuildPdf
            // and callers iterate it.
            if (snapshot == null || snapshot.Format != "BraviNix-LAN" || snapshot.Devices == null)
                throw new InvalidDataException(BackupUi.T("Ce fichier n’est pas une grille de découverte du réseau Browser++.", "This file is not an Browser++ network discovery grid."));
            // Null rows in the JSON are dropped so later code can dereference each device.
            snapshot.Devices = snapshot.Devices.Where(device => device != null).ToList();
            return snapshot;
        }

        private static void WriteAtomic(string destination, byte[] data)
        {
            string folder = Path.GetDirectoryName(destination);
            // The temporary file goes in the destination's folder, which keeps Replace and Move on
            // the same volume.
            string temporary = Path.Combine(folder, ".rbdb-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // The finally below deletes the temporary file whenever Replace or Move did not
                // consume it, for example after a failed write.
                File.WriteAllBytes(temporary, data);
                // File.Replace needs an existing destination, so a first save uses Move instead.
                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                else File.Move(temporary, destination);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        // ------------------------------------------------------------------
        // PDF (PdfPig)
        // ------------------------------------------------------------------
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static byte[] BuildPdf(LocalNetworkSnapshot snapshot, string[] headers)
        {
            // The fonts are read from the system fonts folder. If either file is missing,
            // File.ReadAllBytes throws and no file is written.
            string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            string regularPath = Path.Combine(fonts, "segoeui.ttf");
            string boldPath = Path.Combine(fonts, "segoeuib.ttf");
            // Each column holds a header, a relative width weight and a value getter. headers
            // needs at least eight entries, and index 5 is read only when services are shown.
            var columns = new List<Tuple<string, double, Func<LocalNetworkDevice, string>>>
            {
                Tuple.Create(headers[0], 1.0, (Func<LocalNetworkDevice, string>)(d => d.Address)),
                Tuple.Create(headers[1], 1.7, (Func<LocalNetworkDevice, string>)(d => d.Host)),
                Tuple.Create(headers[2], 1.2, (Func<LocalNetworkDevice, string>)(d => d.Mac)),
                Tuple.Create(headers[3], 1.5, (Func<LocalNetworkDevice, string>)(d => d.Vendor)),
                Tuple.Create(headers[4], 0.7, (Func<LocalNetworkDevice, string>)(d => d.Latency))
            };
            if (snapshot.Services) columns.Add(Tuple.Create(headers[5], 1.3, (Func<LocalNetworkDevice, string>)(d => d.Services)));
            // The index is taken before the icon column is added, so it points at that column.
            int iconColumn = columns.Count;
            // Icons are drawn at half the on-screen size: 48 becomes 24 points and 16 becomes 8.
            double iconSize = NormalizeIconSize(snapshot.IconSize) / 2d;
            // The weight grows with the icon but never falls below 0.45. At 24 points the weight
            // is 24/22 ≈ 1.09; at 8 points it is 0.45.
            columns.Add(Tuple.Create(headers[6], Math.Max(0.45, iconSize / 22), (Func<LocalNetworkDevice, string>)(d => "")));
            columns.Add(Tuple.Create(headers[7], 1.6, (Func<LocalNetworkDevice, string>)(d => d.FriendlyName)));

            var builder = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
            try
            {
                var regular = builder.AddTrueTypeFont(File.ReadAllBytes(regularPath));
                var bold = builder.AddTrueTypeFont(File.ReadAllBytes(boldPath));
                // This character-to-glyph map lets Sanitize replace characters that the regular
                // font cannot draw.
                var glyphs = new GlyphTypeface(new Uri(regularPath)).CharacterToGlyphMap;
                // Rows grow to fit the icon. A 24-point icon gives rowHeight 31 and iconY 7; an
                // 8-point icon gives 17 and 0.
                double rowHeight = Math.Max(17, iconSize + 7), iconY = (rowHeight - 17) / 2;
                string title = BackupUi.T("Découverte du réseau", "Network discovery");
                string subtitle = Sanitize(snapshot.Network ?? "", glyphs)
                    + (string.IsNullOrEmpty(snapshot.StartAddress) ? "" : "  ·  " + snapshot.StartAddress + " – " + snapshot.EndAddress);
                string summary = (snapshot.CreatedAt ?? DateTime.Now).ToString(BackupUi.T("dd/MM/yyyy HH:mm:ss", "yyyy-MM-dd HH:mm:ss"), CultureInfo.InvariantCulture)
                    + "  ·  " + string.Format(BackupUi.T("{0} appareil(s)", "{0} device(s)"), snapshot.Devices.Count);
                UglyToad.PdfPig.Writer.PdfPageBuilder page = null;
                double y = 0, width = 0;
                double[] lefts = null, widths = null;
                // Draws the column titles at y, underlines them, then moves y down 19 points for
                // the first row.
                Action header = () =>
                {
                    page.SetTextAndFillColor(0, 97, 94);
                    for (int c = 0; c < columns.Count; c++)
                        page.AddText(Fit(page, bold, Sanitize(columns[c].Item1, glyphs), 9, widths[c] - 6), 9, new UglyToad.PdfPig.Core.PdfPoint(lefts[c], y), bold);
                    page.SetStrokeColor(165, 192, 207);
                    page.DrawLine(new UglyToad.PdfPig.Core.PdfPoint(36, y - 5), new UglyToad.PdfPig.Core.PdfPoint(36 + width, y - 5), 0.65);
                    y -= 19;
                };
                Action newPage = () =>
                {
                    page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4, false);
                    double top = page.PageSize.Height - 40;
                    width = page.PageSize.Width - 72;
                    // Every page is A4, so column positions are computed once on the first page
                    // and reused.
                    if (lefts == null)
                    {
                        double total = columns.Sum(column => column.Item2);
                        // With no services column and a 12-point icon, the weights sum to 8.245.
                        // The 523-point width then gives the address column about 63.4 points.
                        widths = columns.Select(column => width * column.Item2 / total).ToArray();
                        lefts = new double[columns.Count];
                        for (int c = 0; c < columns.Count; c++) lefts[c] = c == 0 ? 36 : lefts[c - 1] + widths[c - 1];
                    }
                    page.SetTextAndFillColor(18, 45, 65); page.AddText("Browser++ · " + Sanitize(title, glyphs), 18, new UglyToad.PdfPig.Core.PdfPoint(36, top), bold);
                    page.AddText(subtitle, 9.5, new UglyToad.PdfPig.Core.PdfPoint(36, top - 17), regular);
                    page.AddText(Sanitize(summary, glyphs), 9.5, new UglyToad.PdfPig.Core.PdfPoint(36, top - 30), regular);
                    page.SetStrokeColor(165, 192, 207);
                    page.DrawLine(new UglyToad.PdfPig.Core.PdfPoint(36, top - 40), new UglyToad.PdfPig.Core.PdfPoint(36 + width, top - 40), 0.65);
                    // The first header row sits 60 points below the top of the title block.
                    y = top - 60;
                    header();
                };
                newPage();
                foreach (var device in snapshot.Devices)
                {
                    // A new page starts when the row's lower part would drop below 50 points,
                    // which keeps it clear of the footer line at 36.
                    if (y - 2 * iconY < 50) newPage();
                    // The text baseline moves down by iconY so the text sits centred in taller
                    // rows.
                    double rowTop = y - iconY;
                    page.SetTextAndFillColor(30, 50, 65);
                    for (int c = 0; c < columns.Count; c++)
                    {
                        // Every cell is truncated to its column width minus 6 points of padding.
                        string text = Fit(page, regular, Sanitize((columns[c].Item3(device) ?? ""), glyphs), 9, widths[c] - 6);
                        if (text.Length > 0) page.AddText(text, 9, new UglyToad.PdfPig.Core.PdfPoint(lefts[c], rowTop), regular);
                    }
                    if (!string.IsNullOrEmpty(device.IconPng))
                    {
                        // The icon is centred near the text line. With a 24-point icon its bottom
                        // is rowTop − 9 and its top is rowTop + 15.
                        double top = rowTop + 3 - iconSize / 2;
                        // Bad base64 or an unreadable PNG skips only this icon, not the export.
                        try { page.AddPng(Convert.FromBase64String(device.IconPng), new UglyToad.PdfPig.Core.PdfRectangle(lefts[iconColumn], top, lefts[iconColumn] + iconSize, top + iconSize)); }
                        catch (Exception) { /* png corrompu : on saute */ }
                    }
                    page.SetStrokeColor(225, 232, 238);
                    // The separator follows the row's full height, including the extra room taken
                    // by the icon.
                    page.DrawLine(new UglyToad.PdfPig.Core.PdfPoint(36, y - 5 - 2 * iconY), new UglyToad.PdfPig.Core.PdfPoint(36 + width, y - 5 - 2 * iconY), 0.4);
                    y -= rowHeight;
                }
                // Footers are added after all rows so the total page count is known.
                foreach (var current in builder.Pages.Values)
                {
                    current.SetStrokeColor(165, 192, 207);
                    current.DrawLine(new UglyToad.PdfPig.Core.PdfPoint(36, 36), new UglyToad.PdfPig.Core.PdfPoint(current.PageSize.Width - 36, 36), 0.65);
                    current.SetTextAndFillColor(47, 77, 97);
                    current.AddText("Browser++ " + ApplicationVersion.Current, 8.5, new UglyToad.PdfPig.Core.PdfPoint(36, 22), regular);
                    string pageLabel = current.PageNumber + " / " + builder.Pages.Count;
                    // The measured label width right-aligns "n / total" to the right margin.
                    current.AddText(pageLabel, 8.5, new UglyToad.PdfPig.Core.PdfPoint(current.PageSize.Width - 36 - TextWidth(current, regular, pageLabel, 8.5), 22), regular);
                }
                return builder.Build();
            }
            finally { if (builder != null) builder.Dispose(); }
        }

        /// <summary>Le PDF ne contient que les glyphes de la police : les caractères
        /// absents (emoji, drapeaux…) y sont remplacés pour ne jamais faire planter
        /// l'export.</summary>
        private static string Sanitize(string text, IDictionary<int, ushort> glyphs)
        {
            // Whitespace becomes a plain space, control characters are dropped, and characters the
            // font lacks become '?'. Leading and trailing spaces are trimmed.
            var builder = new StringBuilder(text.Length);
            foreach (char character in text)
            {
                if (char.IsWhiteSpace(character)) builder.Append(' ');
                else if (!char.IsControl(character))
                    builder.Append(glyphs.ContainsKey(character) ? character : '?');
            }
            return builder.ToString().Trim();
        }

        private static double TextWidth(UglyToad.PdfPig.Writer.PdfPageBuilder page, UglyToad.PdfPig.Writer.PdfDocumentBuilder.AddedFont font, string text, double size)
        {
            // Empty text measures 0 without asking PdfPig.
            if (string.IsNullOrEmpty(text)) return 0;
            var letters = page.MeasureText(text, size, new UglyToad.PdfPig.Core.PdfPoint(0, 0), font);
            // The width is the furthest right edge reached by any glyph, taken from its advance or
            // its bounding box.
            return letters.Count == 0 ? 0 : letters.Max(glyph => Math.Max(glyph.EndBaseLine.X, glyph.BoundingBox.Right));
        }

        private static string Fit(UglyToad.PdfPig.Writer.PdfPageBuilder page, UglyToad.PdfPig.Writer.PdfDocumentBuilder.AddedFont font, string text, double size, double width)
        {
            // Text that already fits comes back unchanged, without an ellipsis.
            if (TextWidth(page, font, text, size) <= width) return text;
            int low = 0, high = text.Length;
            while (low < high)
            {
                // The upper middle, (low + high + 1) / 2, keeps the search moving when high = low
                // + 1. It finds the longest prefix that still fits together with the ellipsis.
                int candidate = (low + high + 1) / 2;
                if (TextWidth(page, font, text.Substring(0, candidate) + "…", size) <= width) low = candidate;
                else high = candidate - 1;
            }
            // If not even one character plus "…" fits, the cell is left empty. Otherwise, for
            // example, "Living-room-TV" may become "Living-ro…".
            return low == 0 ? "" : text.Substring(0, low).TrimEnd() + "…";
        }

    }
}
