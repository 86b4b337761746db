/*
 * Shows a modal dialog that lets the user review a slideshow video export job and, if wanted, pick
 * a replacement audio track whose length is close to the slideshow's length. Confirm builds every
 * control in code and reads its starting values from the job and the audio options. When the
 * dialog loads, it estimates the playback duration in the background, and that value drives the
 * recording preview and the audio search. The audio options are changed as the user edits them,
 * but the job is written only when the Continue button closes the dialog with a true result.
 * Closing the dialog cancels the duration estimate and any audio scan still running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ExplorateurPlus
{
    internal static class SlideshowMp4Dialog
    {
        /// <summary>
        /// Passes the French and English wording to BackupUi.T, so each label is written once in
        /// both languages at the point where it is used.
        /// </summary>
        private static string T(string fr, string en)
        {
            return BackupUi.T(fr, en);
        }

        /// <summary>
        /// Returns true only when the Continue handler sets DialogResult; closing the window or
        /// pressing Cancel returns false and leaves the job unchanged. The options object can
        /// already have changed by then, because its folder, tolerance, track and use flag are
        /// updated as the controls change.
        /// </summary>
        internal static bool Confirm(Window owner, SlideshowVideoSettings job,
            SlideshowMp4AudioOptions options)
        {
            var dialog = Ui.Dialog(owner, T("Préparer l’export MP4", "Prepare MP4 export"),
                Math.Min(650, SystemParameters.WorkArea.Width));
            var panel = new StackPanel { Margin = new Thickness(18) };
            // Holds a placeholder until the Loaded handler replaces it with the estimated duration
            // or an error message.
            var length = Ui.Text(T("Calcul de la durée…", "Estimating duration…"), 16, "#192C43");
            panel.Children.Add(length);
            var recordingRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            string recordingLabel = T("Durée d’enregistrement", "Recording duration");
            recordingRow.Children.Add(HelpTips.Tip(new TextBlock { Text = recordingLabel,
                VerticalAlignment = VerticalAlignment.Center },
                "Saisissez 0 pour exporter la vidéo complète. Une valeur positive, par exemple 15, exporte uniquement les premières secondes, dans la limite de la durée totale.",
                "Enter 0 to export the full video. A positive value, for example 15, exports only the first seconds, up to the total video duration.", 420));
            // The text is parsed again on every edit by refreshRecording; 0 means the whole video.
            var recording = HelpTips.Tip(new TextBox
            {
                Text = job.RecordingSeconds.ToString(CultureInfo.CurrentCulture),
                Width = 75, Margin = new Thickness(8, 0, 4, 0), VerticalContentAlignment = VerticalAlignment.Center
            }, "Saisissez 0 pour exporter la vidéo complète. Une valeur positive, par exemple 15, exporte uniquement les premières secondes, dans la limite de la durée totale.",
            "Enter 0 to export the full video. A positive value, for example 15, exports only the first seconds, up to the total video duration.", 420);
            System.Windows.Automation.AutomationProperties.SetName(recording, recordingLabel + " (sec.)");
            recordingRow.Children.Add(recording);
            recordingRow.Children.Add(new TextBlock { Text = "sec.", VerticalAlignment = VerticalAlignment.Center });
            // Filled by refreshRecording with a validation message, "Full video", or the estimated
            // export length.
            var recordingStatus = new TextBlock { VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0) };
            recordingRow.Children.Add(recordingStatus); panel.Children.Add(recordingRow);
            string resolutionLabel = T("Résolution vidéo", "Video resolution");
            var resolutionRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            resolutionRow.Children.Add(new TextBlock { Text = resolutionLabel, VerticalAlignment = VerticalAlignment.Center });
            var heights = SlideshowVideo.ResolutionHeights;
            // The item list and the heights array share the same order, so SelectedIndex indexes
            // heights directly. 2160 is labelled "4K UHD"; any other height shows as, for example,
            // "1080p · W × 1080", where W comes from VideoWidth.
            var resolution = new ComboBox { MinWidth = 175, Margin = new Thickness(8, 0, 0, 0),
                ItemsSource = heights.Select(height => string.Format("{0} · {1} × {2}",
                    height == 2160 ? "4K UHD" : height + "p", SlideshowVideo.VideoWidth(height), height)).ToArray(),
                SelectedIndex = Array.IndexOf(heights, SlideshowVideo.NormalizeResolution(job.ResolutionHeight)) };
            System.Windows.Automation.AutomationProperties.SetName(resolution, resolutionLabel); resolutionRow.Children.Add(resolution);
            panel.Children.Add(resolutionRow);
            string fpsLabel = T("Images par seconde", "Frames per second");
            var fpsRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            fpsRow.Children.Add(new TextBlock { Text = fpsLabel, VerticalAlignment = VerticalAlignment.Center });
            var rates = SlideshowVideo.FrameRateCodes;
            // If the normalized job rate is not in FrameRateCodes, IndexOf returns -1, and
            // Math.Max turns that into the first rate.
            var frameRate = new ComboBox { MinWidth = 110, Margin = new Thickness(8, 0, 0, 0),
                ItemsSource = rates.Select(code => SlideshowVideo.FrameRateText(code) + T(" i/s", " fps")).ToArray(),
                SelectedIndex = Math.Max(0, Array.IndexOf(rates, SlideshowVideo.NormalizeFrameRate(job.FrameRate))) };
            HelpTips.Tip(frameRate, "30 i/s convient à la plupart des écrans. Si la vidéo saccade légèrement sur un écran ou une télévision à 59,94 Hz, choisissez 29,97 (ou 59,94). 25 et 50 : télévision européenne ; 24 : cinéma. 50 à 60 i/s donnent des mouvements plus fluides mais un rendu deux fois plus long.",
                "30 fps suits most screens. If the video stutters slightly on a 59.94 Hz screen or TV, choose 29.97 (or 59.94). 25 and 50: European TV; 24: cinema. 50 to 60 fps give smoother motion but take twice as long to render.", 420);
            System.Windows.Automation.AutomationProperties.SetName(frameRate, fpsLabel); fpsRow.Children.Add(frameRate);
            panel.Children.Add(fpsRow);
            // The combo is created even when it is not shown, so the Continue handler can read it
            // either way. When it is hidden its SelectedIndex stays -1, and that reads the same as
            // choosing the built-in engine.
            var engine = new ComboBox { MinWidth = 210, Margin = new Thickness(8, 0, 0, 0) };
            if (!string.IsNullOrEmpty(job.BlenderExecutable)) {
            string engineLabel = T("Moteur de rendu", "Render engine");
            var engineRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            engineRow.Children.Add(new TextBlock { Text = engineLabel, VerticalAlignment = VerticalAlignment.Center });
            // Index 0 is the built-in engine, and indexes 1 to 3 are Blender quality levels 0 to
            // 2.
            engine.ItemsSource = new[] { T("Browser++ autonome", "Browser++ built-in"), "Blender / Eevee",
                T("Blender / Eevee réaliste", "Blender / Eevee realistic"),
                T("Blender / Cycles (photoréaliste)", "Blender / Cycles (photorealistic)") };
            // BlenderQuality is clamped to 0 to 2, so a stored quality of 5 selects index 3
            // (Cycles). PreferBrowserEngine overrides any stored quality and selects index 0.
            engine.SelectedIndex = job.PreferBrowserEngine ? 0 : 1 + Math.Max(0, Math.Min(2, job.BlenderQuality));
            HelpTips.Tip(engine, "Eevee reprend l’aspect de Browser++. Eevee réaliste ajoute le lancer de rayons, l’éclairage indirect, de vraies ombres et des spots tournés vers les œuvres, avec des matières propres à chaque surface (environ 2 fois plus long). Cycles calcule la lumière comme un appareil photo : plafond éclairé par rebond, ombres douces (environ 3 fois plus long, carte graphique conseillée).",
                "Eevee keeps the Browser++ look. Eevee realistic adds ray tracing, indirect light, real shadows and spots turned towards the artworks, with a material for each surface (about twice as long). Cycles computes light like a camera: ceiling lit by bounced light, soft shadows (about three times as long, graphics card recommended).", 420);
            System.Windows.Automation.AutomationProperties.SetName(engine, engineLabel); engineRow.Children.Add(engine);
            panel.Children.Add(engineRow);
            }
            // The render scale percentages are offered in this order; renderScale indexes line up
            // with this array.
            var scales = new[] { 100, 75, 50 };
            var renderScale = new ComboBox { MinWidth = 210, Margin = new Thickness(8, 0, 0, 0) };
            if (job.Gallery) {
            // Rebuilds the render scale labels for the chosen video height and restores the
            // previous index, since replacing ItemsSource loses the selection. Each label shows
            // the scaled size from RenderHeight and VideoWidth, and 100 % is labelled Native.
            Action updateRenderChoices = () => {
                int selected = Math.Max(0, renderScale.SelectedIndex);
                int height = heights[resolution.SelectedIndex];
                renderScale.ItemsSource = scales.Select(scale => {
                    int render = SlideshowVideo.RenderHeight(height, scale);
                    return string.Format("{0} · {1} × {2}", scale == 100
                        ? T("Natif", "Native") : T("Rapide ", "Fast ") + scale + " %",
                        SlideshowVideo.VideoWidth(render), render);
                }).ToArray();
                renderScale.SelectedIndex = selected;
            };
            string renderLabel = T("Résolution de calcul", "Render resolution");
            var renderRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            renderRow.Children.Add(HelpTips.Tip(new TextBlock { Text = renderLabel,
                VerticalAlignment = VerticalAlignment.Center },
                "Le mode natif garde tous les détails. Les modes rapides calculent moins de pixels puis agrandissent l’image à la résolution vidéo choisie. L’encodage NVIDIA est utilisé s’il est disponible.",
                "Native rendering preserves full detail. Fast modes render fewer pixels, then upscale to the selected video resolution. NVIDIA encoding is used when available.", 420));
            HelpTips.Tip(renderScale,
                "Le mode natif garde tous les détails. Les modes rapides calculent moins de pixels puis agrandissent l’image à la résolution vidéo choisie. L’encodage NVIDIA est utilisé s’il est disponible.",
                "Native rendering preserves full detail. Fast modes render fewer pixels, then upscale to the selected video resolution. NVIDIA encoding is used when available.", 420);
            System.Windows.Automation.AutomationProperties.SetName(renderScale, renderLabel); renderRow.Children.Add(renderScale);
            panel.Children.Add(renderRow);
            // The first call runs while nothing is selected yet, so it selects index 0. The next
            // line then applies the job's stored percentage, falling back to Native (index 0) when
            // it is not 100, 75 or 50.
            updateRenderChoices();
            renderScale.SelectedIndex = Math.Max(0, Array.IndexOf(scales, job.RenderScalePercent));
            // Keeps the scaled sizes in step with the video resolution the user picks.
            resolution.SelectionChanged += (_, __) => updateRenderChoices();
            }
            var cores = new ComboBox { MinWidth = 210, Margin = new Thickness(8, 0, 0, 0) };
            if (job.Gallery) {
            string coreLabel = T("Cœurs de rendu", "Render cores");
            var coreRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            coreRow.Children.Add(HelpTips.Tip(new TextBlock { Text = coreLabel,
                VerticalAlignment = VerticalAlignment.Center },
                "Moteur Browser++ seulement : nombre de tronçons de 10 s rendus en même temps, un par cœur. Automatique en prend jusqu’à 8 et s’aligne sur les encodeurs NVIDIA disponibles. 1 rend la vidéo d’un seul tenant, comme avant. Si vous choisissez plus de cœurs que la carte NVIDIA n’a d’encodeurs, l’encodage passe sur le processeur (libx264).",
                "Browser++ engine only: number of 10-second segments rendered at the same time, one per core. Automatic uses up to 8 and follows the available NVIDIA encoders. 1 renders the video in one piece, as before. If you choose more cores than the NVIDIA card has encoders, encoding moves to the processor (libx264).", 420));
            // Index 0 is Automatic and shows MaxWorkers in its label. Item n, for n from 1 up to
            // MaxRenderCores, is n cores, so the index stored in job.RenderCores is also the core
            // count.
            var coreItems = new List<string> { string.Format(
                T("Automatique ({0})", "Automatic ({0})"), SlideshowVideo.MaxWorkers()) };
            for (int core = 1; core <= SlideshowVideo.MaxRenderCores; core++)
                coreItems.Add(core.ToString(CultureInfo.CurrentCulture));
            cores.ItemsSource = coreItems;
            // Clamps the stored value into the item range; for example, RenderCores 4 selects "4",
            // and a negative value selects Automatic.
            cores.SelectedIndex = Math.Max(0, Math.Min(SlideshowVideo.MaxRenderCores,
                job.RenderCores));
            HelpTips.Tip(cores, "Moteur Browser++ seulement : nombre de tronçons de 10 s rendus en même temps, un par cœur. Automatique en prend jusqu’à 8 et s’aligne sur les encodeurs NVIDIA disponibles. 1 rend la vidéo d’un seul tenant, comme avant. Si vous choisissez plus de cœurs que la carte NVIDIA n’a d’encodeurs, l’encodage passe sur le processeur (libx264).",
                "Browser++ engine only: number of 10-second segments rendered at the same time, one per core. Automatic uses up to 8 and follows the available NVIDIA encoders. 1 renders the video in one piece, as before. If you choose more cores than the NVIDIA card has encoders, encoding moves to the processor (libx264).", 420);
            System.Windows.Automation.AutomationProperties.SetName(cores, coreLabel);
            coreRow.Children.Add(cores);
            panel.Children.Add(coreRow);
            }
            // These remote controls are built for every job but placed in the dialog only for
            // gallery jobs, and only gallery jobs write them back.
            var remoteUse = new CheckBox { Content = T("Aide d’un PC du réseau", "Help from a network PC"),
                VerticalAlignment = VerticalAlignment.Center, IsChecked = job.RemoteEnabled };
            var remoteHost = new ComboBox { IsEditable = true, MinWidth = 170,
                Margin = new Thickness(8, 0, 0, 0), Text = job.RemoteHost ?? "" };
            var remoteSearch = Ui.Button(T("Rechercher", "Search"), () => {});
            remoteSearch.Margin = new Thickness(6, 0, 0, 0);
            var remoteCores = new ComboBox { MinWidth = 120, Margin = new Thickness(8, 0, 0, 0) };
            var remoteStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)) };
            // Enables the host, Search button and remote core list only while the network checkbox
            // is ticked.
            Action updateRemote = () => {
                remoteHost.IsEnabled = remoteSearch.IsEnabled = remoteCores.IsEnabled =
                    remoteUse.IsChecked == true;
            };
            // Starts as a no-op so the Loaded handler can always call it; gallery jobs replace it
            // below with the real agent discovery.
            Func<bool, System.Threading.Tasks.Task> searchAgents = async (bool quiet) => { };
            if (job.Gallery) {
            string remoteLabel = T("PC du réseau", "Network PC");
            var remoteRow = new WrapPanel();
            remoteRow.Children.Add(HelpTips.Tip(remoteUse,
                "Moteur Browser++ ou Blender : un autre PC du réseau rend une partie des tronçons en même temps que ce PC, puis les renvoie. Sur l’autre PC, installez la même version de Browser++ et lancez Outils → Réseau → Agent de rendu MP4. Les images lui sont envoyées par le réseau (gardées pour les exports suivants). Si ce PC disparaît pendant l’export, ses tronçons sont rendus ici. Avec Blender, l’autre PC doit avoir la même version de Blender ; la vidéo est découpée en tronçons de 5 s rendus par les deux Blender.",
                "Browser++ or Blender engine: another PC of the network renders part of the segments at the same time as this PC, then sends them back. On the other PC, install the same Browser++ version and start Tools → Network → MP4 render agent. The images are sent to it over the network (kept for later exports). If that PC disappears during the export, its segments are rendered here. With Blender, the other PC needs the same Blender version; the video is cut into 5-second segments rendered by both Blenders.", 420));
            remoteRow.Children.Add(HelpTips.Tip(remoteHost,
                "Nom ou adresse IP du PC qui fait tourner l’agent de rendu. Rechercher liste les agents du réseau.",
                "Name or IP address of the PC running the render agent. Search lists the agents of the network.", 420));
            remoteRow.Children.Add(remoteSearch);
            remoteRow.Children.Add(new TextBlock { Text = T("Cœurs", "Cores"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) });
            // Index 0 is Automatic and index n means n remote cores, up to 64; RemoteCores is
            // clamped to that range.
            var remoteCoreItems = new List<string> { T("Automatique", "Automatic") };
            for (int core = 1; core <= 64; core++) remoteCoreItems.Add(core.ToString(CultureInfo.CurrentCulture));
            remoteCores.ItemsSource = remoteCoreItems;
            remoteCores.SelectedIndex = Math.Max(0, Math.Min(64, job.RemoteCores));
            HelpTips.Tip(remoteCores, "Nombre de tronçons rendus en même temps sur l’autre PC. Un nombre choisi ici s’applique même s’il dépasse le réglage de l’agent (au plus ses processeurs logiques, selon sa mémoire et ses encodeurs NVIDIA). Automatique prend ceux que l’agent prête.",
                "Number of segments rendered at the same time on the other PC. A number picked here applies even above the agent setting (at most its logical processors, depending on its memory and NVIDIA encoders). Automatic uses those the agent lends.", 420);
            remoteRow.Children.Add(remoteCores);
            var remotePanel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            remotePanel.Children.Add(remoteRow);
            remotePanel.Children.Add(remoteStatus);
            panel.Children.Add(remotePanel);
            System.Windows.Automation.AutomationProperties.SetName(remoteHost, remoteLabel);
            System.Windows.Automation.AutomationProperties.SetName(remoteCores, T("Cœurs du PC du réseau", "Network PC cores"));
            updateRemote();
            // Guards against overlapping discoveries when Search is clicked again while one is
            // still in progress.
            bool searching = false;
            searchAgents = async (bool quiet) => {
                if (searching) return;
                searching = true; remoteSearch.IsEnabled = false;
                // A quiet search (the one started at load time) keeps the earlier status text
                // until results arrive.
                if (!quiet) remoteStatus.Text = T("Recherche des agents de rendu…", "Searching for render agents…");
                try {
                    // ConfigureAwait(true) resumes on the UI thread, which the following lines
                    // need because they update controls.
                    var found = await SlideshowVideo.DiscoverAsync(1500).ConfigureAwait(true);
                    // Saves the typed host before ItemsSource is replaced on the editable combo
                    // and puts it back right after, so the user's entry survives the new list.
                    string typed = remoteHost.Text;
                    remoteHost.ItemsSource = found.Select(a => a.Machine).ToArray();
                    remoteHost.Text = typed;
                    // Matches the typed text, trimmed and ignoring case, against either an agent's
                    // machine name or its address.
                    SlideshowVideo.AgentInfo selected = found.FirstOrDefault(a => string.Equals(
                        a.Machine, typed.Trim(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(a.Address, typed.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (found.Count == 0)
                        remoteStatus.Text = T("Aucun agent trouvé. Sur l’autre PC : Outils → Réseau → Agent de rendu MP4 (même version de Browser++). Vous pouvez aussi saisir son nom ou son adresse IP.",
                            "No agent found. On the other PC: Tools → Network → MP4 render agent (same Browser++ version). You can also type its name or IP address.");
                    else if (selected != null)
                        remoteStatus.Text = selected.Summary();
                    else if (string.IsNullOrWhiteSpace(typed)) {
                        // With an empty host, it prefers the first agent that is not this computer
                        // and falls back to the first agent found.
                        var first = found.FirstOrDefault(a => !a.IsThisComputer) ?? found[0];
                        remoteHost.Text = first.Machine;
                        remoteStatus.Text = first.Summary();
                    } else remoteStatus.Text = string.Format(T("{0} ne répond pas. Agents trouvés : {1}",
                        "{0} does not answer. Agents found: {1}"), typed.Trim(),
                        string.Join(" ; ", found.Select(a => a.Summary())));
                } catch (Exception failure) { remoteStatus.Text = failure.Message; }
                finally { searching = false; updateRemote(); }
            };
            // Ticking the box starts a visible search; unticking it clears the status line.
            remoteUse.Click += async (_, __) => {
                updateRemote();
                if (remoteUse.IsChecked == true) await searchAgents(false);
                else remoteStatus.Text = "";
            };
            remoteSearch.Click += async (_, __) => await searchAgents(false);
            }
            var settings = new StackPanel { IsEnabled = false }; panel.Children.Add(settings);
            settings.Children.Add(Ui.Text(T("Audio de substitution", "Replacement audio"), 14, "#192C43"));
            var folderRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var folder = new TextBox { IsReadOnly = true, VerticalContentAlignment = VerticalAlignment.Center };
            var choose = Ui.Button(T("Choisir le dossier…", "Choose folder…"), () => {
                string selected = BackupUi.Folder(dialog, folder.Text);
                if (selected == null) return;
                options.Folder = selected; folder.Text = selected;
            });
            DockPanel.SetDock(choose, Dock.Right);
            folderRow.Children.Add(choose); folderRow.Children.Add(folder); settings.Children.Add(folderRow);
            // The folder starts from the options, falls back to the job's music folder, and
            // finally to the user's Music folder.
            folder.Text = options.Folder ?? job.MusicFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            System.Windows.Automation.AutomationProperties.SetName(folder, T("Dossier de recherche audio", "Audio search folder"));
            var controls = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            controls.Children.Add(new TextBlock { Text = T("Écart de durée", "Duration difference"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            // Only 2 and 5 seconds are offered; any stored tolerance other than 5 shows as ±2.
            var tolerance = new ComboBox { ItemsSource = new[] { "±2 sec.", "±5 sec." },
                SelectedIndex = options.ToleranceSeconds == 5 ? 1 : 0, Width = 82, Margin = new Thickness(0, 0, 10, 0) };
            System.Windows.Automation.AutomationProperties.SetName(tolerance, T("Écart de durée", "Duration difference"));
            tolerance.SelectionChanged += (_, __) => options.ToleranceSeconds = tolerance.SelectedIndex == 1 ? 5 : 2;
            controls.Children.Add(tolerance);
            var search = Ui.Button(T("Rechercher dans les sous-dossiers", "Search including subfolders"), () => {});
            controls.Children.Add(search); settings.Children.Add(controls);
            var status = Ui.Text("", 12, "#192C43"); status.Visibility = Visibility.Collapsed; settings.Children.Add(status);
            var results = new ListBox { Height = Math.Min(205, SystemParameters.WorkArea.Height / 4), Visibility = Visibility.Collapsed };
            settings.Children.Add(results);
            var use = new CheckBox { Content = T("Utiliser la piste de substitution", "Use the replacement track"),
                Margin = new Thickness(0, 10, 0, 4), IsChecked = options.UseTrack && !string.IsNullOrEmpty(options.Track) };
            var selection = Ui.Text(options.Track ?? "", 12, "#64748B"); settings.Children.Add(use); settings.Children.Add(selection);
            use.IsEnabled = !string.IsNullOrEmpty(options.Track);
            use.Checked += (_, __) => options.UseTrack = true;
            use.Unchecked += (_, __) => options.UseTrack = false;

            // Selecting a result stores its full path as the track and turns on replacement audio
            // at once.
            results.SelectionChanged += (_, __) => {
                ListBoxItem item = results.SelectedItem as ListBoxItem; if (item == null) return;
                options.Track = (string)item.Tag; selection.Text = options.Track;
                use.IsEnabled = true; use.IsChecked = true; options.UseTrack = true;
            };
            var actions = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            // Captured by the Continue handler and updated through the out argument in
            // refreshRecording, so it always holds the last parsed recording limit.
            int limit = job.RecordingSeconds;
            var go = Ui.Button(T("Continuer vers l’export…", "Continue to export…"), () => {
                // Checks that the chosen track still exists, since the file could have been moved
                // after the search.
                if (use.IsChecked == true && !File.Exists(options.Track)) { status.Visibility = Visibility.Visible;
                    status.Text = T("La piste choisie est introuvable. Sélectionnez-en une autre ou décochez la substitution.",
                        "The selected track is missing. Choose another or turn off replacement."); return; }
                job.RecordingSeconds = limit;
                job.ResolutionHeight = heights[resolution.SelectedIndex];
                job.FrameRate = rates[Math.Max(0, frameRate.SelectedIndex)];
                // Jobs that are not galleries always render at 100 %, and their core and remote
                // fields are not touched.
                job.RenderScalePercent = job.Gallery ? scales[renderScale.SelectedIndex] : 100;
                if (job.Gallery) {
                    job.RenderCores = Math.Max(0, cores.SelectedIndex);
                    job.RemoteHost = (remoteHost.Text ?? "").Trim();
                    // Remote help is turned on only if the box is ticked and a host name remains
                    // after trimming.
                    job.RemoteEnabled = remoteUse.IsChecked == true && job.RemoteHost.Length > 0;
                    job.RemoteCores = Math.Max(0, remoteCores.SelectedIndex);
                }
                // Index 0 (built-in engine) and -1 (engine row hidden) both clear
                // BlenderExecutable. Indexes 1 to 3 store Blender quality 0 to 2.
                if (engine.SelectedIndex < 1) job.BlenderExecutable = null;
                else job.BlenderQuality = engine.SelectedIndex - 1;
                job.SubstituteTrack = use.IsChecked == true ? options.Track : null; dialog.DialogResult = true;
            });
            // Stays disabled until refreshRecording sees a valid limit, a positive duration and no
            // audio scan running.
            go.IsEnabled = false;
            var cancel = Ui.Button(T("Annuler", "Cancel"), () => dialog.Close());
            cancel.IsCancel = true; actions.Children.Add(go); actions.Children.Add(cancel); panel.Children.Add(actions);
            // duration stays 0 until the estimate completes. The audio search and the Continue
            // button depend on it being positive.
            dialog.Content = panel; double duration = 0; var estimate = new CancellationTokenSource();
            // scan is non-null only while an audio search runs; it lets a second click or the
            // Closed handler cancel that search. closed is checked after each await so results are
            // not written into a closed dialog.
            CancellationTokenSource scan = null; bool closed = false;
            Action refreshRecording = () => {
                // NumberStyles.None rejects signs, spaces inside the number and group separators,
                // so negative numbers are invalid. On failure TryParse sets limit to 0. For
                // example, "15" with a 120-second duration shows RecordingDuration(120, 15) as the
                // estimated export length.
                bool valid = int.TryParse(recording.Text.Trim(), NumberStyles.None, CultureInfo.CurrentCulture, out limit);
                go.IsEnabled = valid && duration > 0d && scan == null;
                if (!valid) recordingStatus.Text = T("Saisissez un nombre entier positif ou zéro.",
                    "Enter a non-negative whole number."); else if (limit == 0)
                    recordingStatus.Text = T("Vidéo complète", "Full video");
                else if (duration > 0d) recordingStatus.Text = string.Format(T("Export estimé · {0}", "Estimated export · {0}"),
                    SlideshowVideo.DurationText(SlideshowVideo.RecordingDuration(duration, limit)));
                else recordingStatus.Text = "";
            };
            recording.TextChanged += (_, __) => refreshRecording(); refreshRecording();
            // Cancels the duration estimate and any running audio scan. The pending awaits then
            // end in their OperationCanceledException handlers.
            dialog.Closed += (_, __) => {
                closed = true; estimate.Cancel(); if (scan != null) scan.Cancel();
            };
            dialog.Loaded += async (_, __) => {
                // Starts a quiet agent search without awaiting it, so it runs alongside the
                // duration estimate.
                if (job.Gallery && remoteUse.IsChecked == true) _ = searchAgents(true);
                try {
                    double measured = await SlideshowVideo.EstimateDurationAsync(job, estimate.Token);
                    // The value is stored before the closed check, so duration is set even if the
                    // dialog has already closed.
                    duration = measured;
                    if (closed) return;
                    length.Text = string.Format(T("Durée de lecture estimée · {0}",
                        "Estimated playback duration · {0}"), SlideshowVideo.DurationText(duration));
                    // Enables the replacement audio section only after a duration exists, because
                    // the audio search compares track lengths against it.
                    settings.IsEnabled = true; refreshRecording();
                } catch (OperationCanceledException) {
                } catch (Exception failure) { if (!closed) length.Text = T("Durée indisponible · ",
                    "Duration unavailable · ") + failure.Message; }
            };
            // The same button starts a search and, while a scan is running, stops it.
            search.Click += async (_, __) => {
                if (scan != null) { scan.Cancel(); return; }
                status.Visibility = Visibility.Visible; results.Items.Clear(); results.Visibility = Visibility.Collapsed;
                if (!Directory.Exists(folder.Text)) { status.Text = T("Choisissez un dossier de recherche accessible.",
                    "Choose an accessible search folder."); return; }
                // Saves the folder and tolerance into options before the scan, so the caller keeps
                // them even if the scan is cancelled.
                options.Folder = folder.Text; options.ToleranceSeconds = tolerance.SelectedIndex == 1 ? 5 : 2;
                choose.IsEnabled = tolerance.IsEnabled = go.IsEnabled = false;
                search.Content = T("Arrêter la recherche", "Stop search");
                status.Text = T("Recherche des fichiers audio…", "Searching audio files…");
                // Progress is created on the UI thread, so reports from the background scan update
                // the status line there; the checks skip updates after the dialog has closed or
                // the scan has ended.
                var progress = new Progress<int>(count => { if (!closed && scan != null)
                    status.Text = string.Format(T("Fichiers audio examinés · {0}",
                    "Audio files checked · {0}"), count); });
                // scan is cleared in finally before the using block disposes the token source, so
                // nothing can cancel a disposed source.
                using (var cancellation = new CancellationTokenSource()) { scan = cancellation;
                try {
                    string path = options.Folder; int seconds = options.ToleranceSeconds;
                    SlideshowAudioSearch.Match[] matches = await Task.Run(() =>
                        SlideshowAudioSearch.Find(path, duration, seconds, progress, cancellation.Token), cancellation.Token);
                    // Discards results that arrive after the dialog closed or after the user asked
                    // to stop.
                    if (closed || cancellation.IsCancellationRequested) return;
                    // Shows paths relative to the search folder. With folder C:\Music, the prefix
                    // is C:\Music\, so C:\Music\Jazz\a.mp3 is shown as Jazz\a.mp3, while the Tag
                    // keeps the full path.
                    string prefix = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        + Path.DirectorySeparatorChar;
                    foreach (var match in matches) {
                        string name = match.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                            ? match.Path.Substring(prefix.Length) : match.Path;
                        // The second field is the track length minus the slideshow length, with
                        // its sign: +2.5, -1.25, or 0 for an exact match, using the current
                        // culture's decimal separator.
                        results.Items.Add(new ListBoxItem { Tag = match.Path, ToolTip = match.Path,
                            Content = SlideshowVideo.DurationText(match.Duration) + "  ·  "
                            + (match.Duration - duration).ToString("+0.##;-0.##;0", CultureInfo.CurrentCulture)
                            + " sec.  ·  " + name });
                    }
                    results.Visibility = matches.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    status.Text = matches.Length == 0
                        ? T("Aucun morceau dans cette plage de durée.", "No track in this duration range.")
                        : string.Format(T("{0} résultat(s), du plus proche au plus éloigné.", "{0} result(s), closest first."), matches.Length);
                } catch (OperationCanceledException) {
                    if (!closed) status.Text = T("Recherche arrêtée.", "Search stopped.");
                }
                catch (Exception failure) { if (!closed) status.Text = failure.Message; }
                finally { scan = null;
                    if (!closed) { choose.IsEnabled = tolerance.IsEnabled = true;
                        refreshRecording(); search.Content = T("Rechercher dans les sous-dossiers",
                        "Search including subfolders"); } }
                }
            };
            // The token source is disposed after the modal loop ends. By then the Closed handler
            // has already cancelled it.
            try { bool? result = dialog.ShowDialog(); return result == true; }
            finally { estimate.Dispose(); }
        }

    }
}
