/*
 * A WPF panel that runs an internet speed test (download, upload, ping) and shows its progress and
 * results, plus a helper that hosts it in a modal dialog. The constructor builds the layout. Begin
 * starts one run, either through an injected delegate or through an InternetSpeedRunner for the
 * selected mode, and sends each progress report to Display. The cancellation field is both the
 * running flag and the identity of the current run: progress reports and final results are dropped
 * unless the field still holds that run's source. Once Stop has set closed, no further UI updates
 * happen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    public sealed class InternetSpeedView : StackPanel
    {
        public readonly TextBlock Download=new TextBlock();
        public readonly TextBlock Upload=new TextBlock();
        public readonly TextBlock Ping=new TextBlock();
        public readonly TextBlock Status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,6)};
        public readonly TextBlock Extra=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)};
        public readonly TextBox Details=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalContentAlignment=VerticalAlignment.Top,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Height=125,Margin=new Thickness(0,8,0,12),FontFamily=new FontFamily("Consolas"),FontSize=12};
        public readonly ProgressBar Progress=new ProgressBar{Height=5,Minimum=0,Maximum=1,Margin=new Thickness(0,4,0,8)};
        public readonly Button Start;
        public readonly Button Cancel;
        public readonly Button Close;
        public readonly ComboBox Mode=new ComboBox{MinWidth=250,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,8)};
        public readonly TextBlock ModeNotice=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};
        /// <summary>
        /// Set only by Stop and never cleared. Once true, Begin refuses to start and results are no
        /// longer written to the controls.
        /// </summary>
        bool closed;
        /// <summary>
        /// Non-null only while a run is in progress, which is what Running reports.
        /// </summary>
        CancellationTokenSource cancellation;
        /// <summary>
        /// Optional test delegate. When it is null, Begin builds an InternetSpeedRunner instead.
        /// </summary>
        readonly Func<IProgress<InternetSpeedProgress>, CancellationToken, Task<InternetSpeedResult>> run;
        public bool Running{get{return cancellation!=null;}}

        public InternetSpeedView(Action close, Func<IProgress<InternetSpeedProgress>, CancellationToken, Task<InternetSpeedResult>> execute=null)
        {
            run=execute;
            Margin=new Thickness(24);
            Children.Add(Ui.Text(L10n.T("Test de débit Internet"),22,"#192C43"));
            Children.Add(Ui.Text(L10n.T("Réception, envoi et ping. Le test démarre uniquement avec le bouton Démarrer."),13,"#64748B"));
            Mode.Items.Add(L10n.T("Mesure approfondie — conseillée pour la fibre"));
            Mode.Items.Add(L10n.T("Mesure rapide — données limitées"));
            Mode.SelectedIndex=0;
            // Changing mode clears the shown figures and resets the status, so numbers from the
            // other mode don't linger. Mode is disabled during a run, so this only fires between
            // runs.
            Mode.SelectionChanged+=(s,e)=>{ExplainMode();Display(new InternetSpeedResult());Status.Text=L10n.T("Prêt à démarrer.");};
            Children.Add(Mode); Children.Add(ModeNotice); ExplainMode();
            var grid=new Grid();
            for(int i=0;i<3;i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
            string[] labels={"Réception (download)","Envoi (upload)","Ping ICMP"};
            TextBlock[] values={Download,Upload,Ping};
            for(int i=0;i<3;i++)
            {
                var panel=new StackPanel();
                panel.Children.Add(new TextBlock{Text=L10n.T(labels[i]),TextWrapping=TextWrapping.Wrap});
                values[i].Text="—"; values[i].FontSize=24; values[i].FontWeight=FontWeights.SemiBold; values[i].Margin=new Thickness(0,6,0,0);
                panel.Children.Add(values[i]);
                // Every card except the last gets a right margin of 8, which spaces the three
                // cards without leaving a gap at the edge.
                var card=new Border{Child=panel,Background=Ui.Brush("#F5F7FA"),BorderBrush=Ui.Brush("#DCE3EB"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(6),Padding=new Thickness(12),Margin=new Thickness(0,4,i==2?0:8,4)};
                Grid.SetColumn(card,i); grid.Children.Add(card);
            }
            Ping.ToolTip=Ui.HelpTip(L10n.T("Moyenne des réponses ICMP reçues sur quatre essais vers 1.1.1.1. Un ping bloqué ne signifie pas que l’accès Internet est coupé."),480);
            Children.Add(grid); Children.Add(Status); Children.Add(Progress); Children.Add(Extra); Children.Add(Details);
            Children.Add(Ui.Text(L10n.T("Service : Cloudflare · Ping : 1.1.1.1. Les données envoyées sont générées pour la mesure ; aucun fichier personnel n’est envoyé."),12,"#64748B"));
            Children.Add(Ui.Text(L10n.T("Mesure indicative : le Wi-Fi, un VPN ou d’autres transferts peuvent influencer le résultat."),12,"#64748B"));
            Children.Add(Ui.Text(L10n.T("Le serveur et la méthode diffèrent de ceux de nPerf : les débits et le ping peuvent rester différents."),12,"#64748B"));
            var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
            Start=Ui.Button(L10n.T("Démarrer"),()=>Begin());
            Start.Background=Ui.Brush("#087F78"); Start.Foreground=Brushes.White;
            // Only requests cancellation. Begin's finally block restores the buttons once the run
            // ends.
            Cancel=Ui.Button(L10n.T("Annuler le test"),()=>{if(cancellation!=null){Status.Text=L10n.T("Annulation en cours…");cancellation.Cancel();}});
            // IsCancel lets Escape trigger Close.
            Cancel.IsEnabled=false; Close=Ui.Button(L10n.T("Fermer"),close);Close.IsCancel=true;
            buttons.Children.Add(Start); buttons.Children.Add(Cancel); buttons.Children.Add(Close);
            Children.Add(buttons); Status.Text=L10n.T("Prêt à démarrer.");
        }
        /// <summary>
        /// A null value shows a dash. Otherwise the number is rounded to one decimal: 93.456 with
        /// "Mbit/s" gives "93.5 Mbit/s".
        /// </summary>
        static string Value(double? number,string unit){return number==null?"—":number.Value.ToString("0.0")+" "+unit;}
        /// <summary>
        /// Index 0 is the in-depth mode. This must match the item order set in the constructor and
        /// the flag passed to InternetSpeedRunner in Begin.
        /// </summary>
        void ExplainMode() { ModeNotice.Text=L10n.T(Mode.SelectedIndex==0 ? "Approfondie : 2 s de montée en débit puis 8 s mesurées par sens. Prévoir 30 à 60 s ; jusqu’à 3 Go de données d’essai au total (hors protocoles)." : "Rapide : environ 65 Mo au maximum. Échantillons courts, moins adaptés au débit maximal d’une connexion fibre."); }
        void Display(InternetSpeedResult result)
        {
            Download.Text=Value(result.DownloadMbps,"Mbit/s"); Upload.Text=Value(result.UploadMbps,"Mbit/s"); Ping.Text=Value(result.PingMs,"ms");
            Extra.Text=L10n.T("Latence HTTPS : ")+Value(result.HttpsMs,"ms")+" · "+string.Format(L10n.T("Ping : {0}/{1} réponses"),result.PingsReceived,result.PingsSent);
            // Byte totals are added only when the result has a completion time.
            if(result.CompletedAtUtc!=null) Extra.Text+=Environment.NewLine+string.Format(L10n.T("Données : {0} reçus · {1} envoyés."),Ui.FormatBytes(result.DownloadBytes),Ui.FormatBytes(result.UploadBytes));
            Details.Text=string.Join(Environment.NewLine,result.Details.ConvertAll(L10n.T));
            // Keeps the latest detail line in view.
            Details.ScrollToEnd();
        }

        public async void Begin()
        {
            // Prevents overlapping runs and any start after the view has closed.
            if(Running||closed) return;
            // Each run gets its own source. The local copy lets callbacks and cleanup tell whether
            // this run is still the current one.
            var current=new CancellationTokenSource();
            cancellation=current;
            Start.IsEnabled=false; Cancel.IsEnabled=true; Mode.IsEnabled=false; Progress.IsIndeterminate=true; Display(new InternetSpeedResult()); Status.Text=L10n.T("Préparation du test…");
            // Progress posts to the context it was created on, here the UI thread, so the callback
            // can touch controls directly.
            var progress=new Progress<InternetSpeedProgress>(p =>
            {
                if(closed || !ReferenceEquals(cancellation,current)) return;
                Display(p.Result); Status.Text=L10n.T(p.Phase)+(p.BytesInPhase>0?" · "+Ui.FormatBytes(p.BytesInPhase):"")+"…";
            });
            try
            {
                // With no injected delegate, a new runner is created for each run, with true
                // meaning the in-depth mode.
                var result=await(run??new InternetSpeedRunner(Mode.SelectedIndex==0).RunAsync)(progress,current.Token);
                if(!closed && ReferenceEquals(cancellation,current))
                {
                    Display(result);
                    // Status priority is timeout, then a missing download or upload rate, then a
                    // partial result, then success. A timed-out run that still has both rates
                    // reports the timeout.
                    Status.Text=L10n.T(result.TimedOut?"Test interrompu : délai maximal atteint.":result.DownloadMbps==null||result.UploadMbps==null?"Test terminé avec des mesures indisponibles.":result.Incomplete?"Test terminé : mesure partielle.":"Test terminé.");
                    if(result.CompletedAtUtc!=null) Status.Text+=" · "+result.CompletedAtUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
                }
            }
            catch(OperationCanceledException) { if(!closed) Status.Text=L10n.T("Test annulé."); }
            catch(Exception error) { if(!closed) Status.Text=L10n.T("Test impossible : ")+error.Message; }
            finally
            {
                // The field is cleared only if it still refers to this run. The local source is
                // disposed in every case.
                if(ReferenceEquals(cancellation,current)) cancellation=null;
                current.Dispose();
                // Restores the idle state and relabels Start for a new attempt.
                if(!closed) { Start.Content=L10n.T("Recommencer"); Start.IsEnabled=true; Cancel.IsEnabled=false; Mode.IsEnabled=true; Progress.IsIndeterminate=false; }
            }
        }
        /// <summary>
        /// Sets closed before cancelling, so the cancelled run's callbacks and catch blocks skip
        /// the UI.
        /// </summary>
        public void Stop(){closed=true;if(cancellation!=null)cancellation.Cancel();}
    }

    public static class InternetSpeedDialog
    {
        public static void Show(Window owner)
        {
            var dialog=Ui.Dialog(owner,L10n.T("Test de débit Internet"),760);
            var view=new InternetSpeedView(()=>dialog.Close());
            // Closing the window by any route stops a running test.
            dialog.Closed+=(s,e)=>view.Stop();
            // Height is the work area minus 90, with a floor of 400. A 1040-pixel work area gives
            // 950, while small screens still get 400.
            dialog.Content=new ScrollViewer{Content=view,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxHeight=Math.Max(400,SystemParameters.WorkArea.Height-90)};
            // Blocks until the dialog closes.
            dialog.ShowDialog();
        }
    }
}
