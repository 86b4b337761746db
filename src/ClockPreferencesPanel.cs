/*
 * Builds a settings panel for the hover clock from a ClockOptions value and turns its controls
 * back into a ClockOptions through Read or ReadValidated. The constructor normalizes the input and
 * fills each control in top-to-bottom order. Only after every control exists does it wire change
 * events to Preview, which re-reads all controls and repaints the ClockFace at the bottom. The
 * ready flag blocks Preview until then. The sound controls drive a separate IClockPlayback instead
 * of the preview, and that playback is stopped when the panel unloads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    // Réglages de l'horloge orbitale : case à cocher, langue, aperçu en direct.
    public sealed class ClockPreferencesPanel : StackPanel
    {
        /// <summary>
        /// tickTock is left out of the preview click list further down, so toggling it only
        /// refreshes the listen button's enabled state.
        /// </summary>
        readonly CheckBox enabled, seconds, date, saint, locationShown, h24, tickTock;
        readonly TextBox location;
        readonly TextBox color;
        readonly ComboBox zones;
        readonly ComboBox size, chime, voice;
        /// <summary>
        /// This is used only by the listen button; the public constructor passes a new
        /// ClockPlayback.
        /// </summary>
        readonly IClockPlayback audioPreview;
        readonly ClockFace preview;
        readonly ClockWeatherPreferences weather;
        /// <summary>
        /// It stays false while the constructor runs, so events raised while controls are being
        /// filled do not reach Read on half-built state.
        /// </summary>
        bool ready;

        public ClockPreferencesPanel(ClockOptions value) : this(value, new ClockPlayback()) { }
        internal ClockPreferencesPanel(ClockOptions value, IClockPlayback audioPreview)
        {
            this.audioPreview = audioPreview;
            // A null argument falls back to default options, and the normalized copy is the only
            // source for every initial control value.
            var opts = (value ?? new ClockOptions()).Normalized();
            Margin = new Thickness(20);
            Children.Add(Ui.Text(BackupUi.T("Horloge au survol du logo", "Clock on logo hover"), 20, "#192C43"));
            enabled = AddCheck("Afficher l’horloge", "Show clock", opts.Enabled);
            Children.Add(BackupUi.Label(BackupUi.T("Couleur (code hexadécimal)", "Colour (hexadecimal code)")));
            color = BackupUi.Input(opts.Color);
            // Seven characters is exactly the "#RRGGBB" shape that Read accepts, so longer text
            // cannot be typed.
            color.MaxLength = 7;
            Children.Add(color);
            var colors = new WrapPanel(); Children.Add(colors);
            foreach (var swatch in new[] { "#FFA000", "#F45B62", "#51D48A", "#62B8FF", "#F1F3F5", "#D7A4FA" })
            {
                var choice = swatch;
                // The swatch writes into the text box, and the TextChanged handler then refreshes
                // the preview; the colour is not stored anywhere else.
                var button = ContrastColors.Swatch(choice, () => color.Text = choice, "");
                button.Width = button.Height = 28;
                button.Padding = new Thickness(0);
                colors.Children.Add(button);
            }
            Children.Add(BackupUi.Label(BackupUi.T("Lieu (libellé personnalisé)", "Location (custom label)")));
            location = BackupUi.Input(opts.Location);
            location.MaxLength = 80;
            Children.Add(location);
            Children.Add(Ui.Text(BackupUi.T("Effets sonores", "Sound effects"), 17, "#192C43"));
            tickTock = AddCheck("Tic-tac", "Tick-tock", opts.TickTock);
            // The enum is cast to a list index here, and SelectedChime casts the index back, so
            // the order of these choices must follow the ClockChime numeric values.
            chime = AddAudioChoice(BackupUi.T("Sonnerie horaire", "Hourly chime"), (int)opts.HourlyChime,
                BackupUi.T("Aucune", "None"), BackupUi.T("Coucou", "Cuckoo"), BackupUi.T("Cloche (1 à 12 coups)", "Bell (1 to 12 strikes)"));
            // N'active pas le bouton « Écouter » quand tout est coupé : l'essai serait muet.
            var listen = BackupUi.Button(BackupUi.T("Écouter les sons", "Listen to sounds"), () =>
            {
                // Play returns false when no audio output can be used; the user then gets an
                // information box instead of silence.
                if (!audioPreview.Play(ClockSounds.Preview(tickTock.IsChecked == true, SelectedChime)))
                    MessageBox.Show(Window.GetWindow(this), ClockAudioMessage.OutputUnavailable,
                        BackupUi.T("Horloge", "Clock"), MessageBoxButton.OK, MessageBoxImage.Information);
            }, false);
            listen.HorizontalAlignment = HorizontalAlignment.Left;
            listen.ToolTip = Ui.HelpTip(BackupUi.T("L’essai de la cloche joue trois coups.", "The bell preview plays three strikes."), 480);
            Children.Add(listen);
            // The button is enabled only if tick-tock is checked or a chime other than Silent is
            // chosen; the call below sets the starting state.
            Action updateListen = () => listen.IsEnabled = tickTock.IsChecked == true ||
                SelectedChime != ClockChime.Silent;
            tickTock.Checked += (s, e) => updateListen();
            tickTock.Unchecked += (s, e) => updateListen();
            chime.SelectionChanged += (s, e) => updateListen();
            updateListen();
            Children.Add(Ui.Text(BackupUi.T("Le tic-tac joue pendant l’affichage du cadran. La sonnerie horaire suit le fuseau choisi, même si le cadran est fermé.",
                "Tick-tock plays while the clock face is visible. The hourly chime follows the chosen time zone even when the face is closed."), 12, "#64748B"));
            // This uses the same index-to-enum mapping as the chime, here with ClockVoice in Read.
            voice = AddAudioChoice(BackupUi.T("Voix de l’annonce", "Announcement voice"), (int)opts.SpokenVoice,
                BackupUi.T("Féminine", "Female"), BackupUi.T("Masculine", "Male"));
            Children.Add(Ui.Text(BackupUi.T("Faites un clic droit sur le cadran pour entendre l’heure. La voix doit être installée dans Windows.",
                "Right-click the clock face to hear the time. The voice must be installed in Windows."), 12, "#64748B"));
            Unloaded += (s, e) => audioPreview.Stop();
            weather = new ClockWeatherPreferences(opts);
            Children.Add(weather);
            // Picking a city only copies its name into the location label, which updates the
            // preview through TextChanged; the time zone is not changed.
            weather.CitySelected += name => location.Text = name;
            Children.Add(BackupUi.Label(BackupUi.T("Fuseau horaire", "Time zone")));
            zones = new ComboBox { Padding = new Thickness(7), MaxDropDownHeight = 250 };
            // An empty Tag means automatic, and Read returns this Tag unchanged as TimeZoneId.
            zones.Items.Add(new ComboBoxItem { Content = BackupUi.T("Fuseau de ce PC (automatique)", "This PC’s time zone (automatic)"), Tag = "" });
            foreach (var zone in TimeZoneInfo.GetSystemTimeZones())
                zones.Items.Add(new ComboBoxItem { Content = zone.DisplayName, Tag = zone.Id });
            // A stored zone id that is no longer among the system zones falls back to the
            // automatic entry.
            zones.SelectedItem = zones.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == opts.TimeZoneId)
                ?? zones.Items[0];
            Children.Add(zones);
            locationShown = AddCheck("Afficher le lieu", "Show location", opts.ShowLocation);
            h24 = AddCheck("Format 24 heures", "24-hour format", opts.Use24Hour);
            seconds = AddCheck("Afficher les secondes", "Show seconds", opts.ShowSeconds);
            date = AddCheck("Afficher la date", "Show date", opts.ShowDate);
            saint = AddCheck("Afficher la fête du jour", "Show name day", opts.ShowNameDay);
            Children.Add(BackupUi.Label(BackupUi.T("Taille de l’horloge", "Clock size")));
            size = new ComboBox { ItemsSource = new[] { 300, 360, 400, 460, 520, 560 }, Padding = new Thickness(7) };
            size.SelectedItem = opts.Size;
            // If opts.Size is not one of the listed values, for example 410, no item matches and
            // 400 is selected instead.
            if (size.SelectedItem == null) size.SelectedItem = 400;
            Children.Add(size);
            Children.Add(Ui.Text(BackupUi.T("Le lieu est un libellé ; choisissez son fuseau séparément. Sans lieu, « Heure locale » est affiché. Date JJ/MM/AAAA en français, MM/DD/YYYY en anglais. Fêtes : calendrier français embarqué, sans connexion Internet. L’horloge reste indépendante de l’activation des bulles d’aide.", "Location is a label; select its time zone separately. An empty location shows ‘Local time’. Dates use DD/MM/YYYY in French and MM/DD/YYYY in English. Name days use the embedded French calendar, without Internet. The clock is independent of help tooltips."), 12, "#64748B"));
            preview = new ClockFace { Width = 300, Height = 300,
                HorizontalAlignment = HorizontalAlignment.Center,
                English = L10n.Language == "en" };
            Children.Add(preview);
            // These six boxes use Click, so a preview runs only on user toggles and not when
            // IsChecked is set in code.
            foreach (var check in new[] { enabled, seconds, date, saint, locationShown, h24 })
                check.Click += (s, e) => Preview();
            color.TextChanged += (s, e) => Preview();
            location.TextChanged += (s, e) => Preview();
            zones.SelectionChanged += (s, e) => Preview();
            size.SelectionChanged += (s, e) => Preview();
            weather.Changed += Preview;
            // ready is set first so that this initial Preview actually draws the loaded options.
            ready = true; Preview();
        }

        /// <summary>
        /// With no selection, SelectedIndex is -1, which is clamped to 0, the first enum value.
        /// </summary>
        ClockChime SelectedChime { get { return (ClockChime)Math.Max(0, chime.SelectedIndex); } }

        /// <summary>
        /// The label is also set as the automation name, so screen readers announce the combo box
        /// by its caption.
        /// </summary>
        ComboBox AddAudioChoice(string label, int index, params string[] choices)
        {
            Children.Add(BackupUi.Label(label));
            var combo = new ComboBox { ItemsSource = choices };
            combo.SelectedIndex = index;
            combo.Padding = new Thickness(7);
            AutomationProperties.SetName(combo, label);
            Children.Add(combo);
            return combo;
        }

        CheckBox AddCheck(string fr, string en, bool value)
        {
            var c = BackupUi.Check(BackupUi.T(fr, en), value); Children.Add(c); return c;
        }

        /// <summary>
        /// An invalid colour throws ArgumentException; " #ffa000 " is trimmed and becomes
        /// "#FFA000", while "FFA000" (6 characters) or "#GGA000" is rejected.
        /// </summary>
        public ClockOptions Read()
        {
            var hex = color.Text.Trim();
            if (hex.Length != 7 || hex[0] != '#' || !hex.Skip(1).All(Uri.IsHexDigit))
                throw new ArgumentException(BackupUi.T("Couleur attendue : #RRGGBB, par exemple #FFA000.",
                    "Enter a colour as #RRGGBB, for example #FFA000."));
            var opts = new ClockOptions {
                Enabled = enabled.IsChecked == true,
                Color = hex.ToUpperInvariant(), Location = location.Text,
                TimeZoneId = (string)((ComboBoxItem)zones.SelectedItem).Tag,
                Size = (int)size.SelectedItem, Use24Hour = h24.IsChecked == true,
                ShowSeconds = seconds.IsChecked == true, ShowDate = date.IsChecked == true,
                ShowNameDay = saint.IsChecked == true, ShowLocation = locationShown.IsChecked == true,
                TickTock = tickTock.IsChecked == true, HourlyChime = SelectedChime,
                SpokenVoice = (ClockVoice)Math.Max(0, voice.SelectedIndex)
            };
            // The weather settings are written onto the new options with false here, and
            // ReadValidated repeats the step with true.
            weather.Apply(opts, false);
            return opts.Normalized();
        }

        public ClockOptions ReadValidated()
        {
            var opts = Read();
            // This second Apply runs on the already normalized result, and the options are not
            // normalized again afterwards.
            weather.Apply(opts, true);
            return opts;
        }

        void Preview()
        {
            // The try block swallows only ArgumentException, so a partial colour such as "#FF"
            // keeps the last valid preview while the user is typing.
            if (!ready) return;
            try
            {
                preview.Options = Read();
                preview.InvalidateVisual();
            }
            catch (ArgumentException) { /* couleur incomplète : pas d'erreur pendant la saisie */ }
        }
    }
}
