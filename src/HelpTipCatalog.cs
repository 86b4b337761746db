/*
 * Holds a fixed table of tooltip rows for the program's dialogs and hands each row to
 * HelpTips.Label. Register runs through the rows from top to bottom and calls the private helper L
 * once per row. L passes its four strings on unchanged, so HelpTips.Label receives the rows in the
 * order they are written. The class has no fields and keeps no state; everything it knows is in
 * the string literals. Nothing in this class calls Register, so the rows reach HelpTips.Label only
 * when some caller runs it, and running it twice repeats every call.
 */
using System;

namespace ExplorateurPlus
{
    // ====================================================================
    // Catalogue des bulles d'aide (infobulles)
    // ====================================================================
    // Chaque bulle est une LIGNE : le libellé de la case en français, sa
    // version anglaise, puis la bulle en français et en anglais.
    internal static class HelpTipCatalog
    {
        // L(français, anglais, bulle en français, bulle en anglais) :
        // une ligne par case.
        private static void L(string fr, string en, string tipFr, string tipEn)
        {
            // L adds nothing of its own. The four arguments go to HelpTips.Label in the same order
            // (French label, English label, French tip, English tip) with no check, trim or
            // change. For example, L("Comparer", "Compare", a, b) becomes
            // HelpTips.Label("Comparer", "Compare", a, b). A null English label, which several
            // rows below pass, reaches HelpTips.Label as null; how that is handled is decided
            // there. All four parameters are strings, so swapping two arguments in a row still
            // compiles and quietly pairs the wrong texts.
            HelpTips.Label(fr, en, tipFr, tipEn);
        }

        /// <summary>
        /// Register is one straight run of calls with no branch, loop or error handling. If
        /// HelpTips.Label throws for one row, the exception leaves Register and none of the rows
        /// after it are registered. The banner comments only group rows for readers; the code
        /// treats every row alike. Adding a tooltip means adding one L call; removing one means
        /// deleting its call. Nothing here checks that the French and English tips of a row say the
        /// same thing, so both need editing together.
        /// </summary>
        internal static void Register()
        {
            // ===================== Sauvegarde incrémentielle =====================
            L("Profil actif",
              "Profile enabled",
              "Décochée : le profil est gardé mais ne s’exécute plus, ni à la main ni par la planification.",
              "Cleared: the profile is kept but no longer runs, neither manually nor on schedule.");
            // The ellipsis at the end of this label is the single character …, not three dots. In
            // C#, "Ajouter une paire..." typed with three full stops is a different string, and so
            // is a label that differs by one space. Every label in this table is passed exactly as
            // written, character for character.
            L("Ajouter une paire…",
              "Add folder pair…",
              "Ajoute un couple dossier source → dossier destination à ce profil.",
              "Adds a source folder → destination folder pair to this profile.");
            // Every row in the backup section, from its first row down to the three sub-folder
            // rows, passes a non-null English label. The null-label rows only start in the paste
            // section further down.
            L("Modifier la paire…",
              "Edit folder pair…",
              "Change la source ou la destination de la paire sélectionnée.",
              "Changes the source or destination of the selected pair.");
            L("Retirer la paire",
              "Remove folder pair",
              "Retire la paire sélectionnée du profil ; aucun fichier n’est supprimé.",
              "Removes the selected pair from the profile; no file is deleted.");
            L("Parcourir la source…",
              "Browse source…",
              "Choisit le dossier à sauvegarder.",
              "Chooses the folder to back up.");
            // Every tip is plain text. Statements inside a tip, such as the destination folder
            // having to exist already, are not checked or enforced by anything in this class; they
            // only describe behaviour found elsewhere.
            L("Parcourir la destination…",
              "Browse destination…",
              "Choisit le dossier qui reçoit la sauvegarde ; il doit déjà exister.",
              "Chooses the folder that receives the backup; it must already exist.");
            L("Parcourir le dossier des versions…",
              "Browse versions folder…",
              "Choisit où ranger les anciennes versions des fichiers remplacés ou supprimés.",
              "Chooses where previous versions of replaced or deleted files are kept.");
            L("Inclure les fichiers cachés et système",
              "Include hidden and system files",
              "Sauvegarde aussi les fichiers marqués cachés ou système par Windows.",
              "Also backs up files Windows marks as hidden or system.");
            L("Conserver les fichiers remplacés ou supprimés",
              "Keep replaced or deleted files",
              "Avant de remplacer ou de supprimer un fichier à destination, en garde une copie dans le dossier des anciennes versions.",
              "Before a destination file is replaced or deleted, keeps a copy in the previous versions folder.");
            // A label may be long and may hold parentheses, as here. The whole text, including
            // "(après un premier essai manuel réussi)", is one string argument, not a label plus a
            // separate note. The English label is not a word-for-word rendering of the French one,
            // which matters only to readers, since the row simply pairs whatever four strings it
            // is given.
            L("Activer la planification (après un premier essai manuel réussi)",
              "Enable scheduling (after a successful manual backup)",
              "Crée une tâche Windows qui lance la sauvegarde selon le calendrier, même Browser++ fermé.",
              "Creates a Windows task that runs the backup on schedule, even with Browser++ closed.");
            // The English label here ("Run a missed backup when available") is worded differently
            // from the French one. Rows are tied together only by being arguments of the same
            // call, not by any translation rule, so either side can be reworded on its own.
            L("Rattraper une exécution manquée",
              "Run a missed backup when available",
              "Si le PC était éteint à l’heure prévue, lance la sauvegarde dès que possible.",
              "If the PC was off at the planned time, runs the backup as soon as possible.");
            L("Réveiller le PC si possible (ne démarre pas un PC éteint)",
              "Wake the PC if possible (cannot start a powered-off PC)",
              "Sort le PC de la mise en veille pour lancer la sauvegarde à l’heure prévue.",
              "Wakes the PC from sleep to run the backup at the planned time.");
            L("Attendre la disponibilité du réseau",
              "Wait for network availability",
              "Ne lance la sauvegarde que lorsque le réseau est connecté (utile pour un NAS).",
              "Runs the backup only once the network is connected (useful for a NAS).");
            L("Ne pas démarrer sur batterie",
              "Do not start on battery power",
              "Un portable sur batterie attend d’être branché pour sauvegarder.",
              "A laptop on battery waits to be plugged in before backing up.");
            L("Exécuter aussi avec la session Windows fermée (avancé)",
              "Run even when signed out of Windows (advanced)",
              "La sauvegarde tourne même sans session ouverte ; Windows demande votre mot de passe à l’enregistrement.",
              "The backup runs even when nobody is signed in; Windows asks for your password when saving.");
            // This label starts with "Comparer", the same word as the shorter label registered a
            // few rows below. The two are separate strings and separate rows; neither is a prefix
            // entry for the other as far as this class is concerned.
            L("Comparer le contenu par empreinte (plus lent)",
              "Compare file contents by hash (slower)",
              "Compare le contenu des fichiers et pas seulement leur taille et leur date ; détecte toute différence mais lit tout.",
              "Compares file contents, not only size and date; detects every difference but reads everything.");
            L("Vérifier le contenu après copie",
              "Verify file contents after copying",
              "Relit chaque fichier copié pour s’assurer qu’il est identique à l’original.",
              "Reads each copied file again to make sure it matches the original.");
            L("Notification locale en cas d’échec",
              "Local notification on failure",
              "Affiche une notification Windows si la sauvegarde échoue.",
              "Shows a Windows notification if the backup fails.");
            L("Notification locale en cas de réussite",
              "Local notification on success",
              "Affiche une notification Windows quand la sauvegarde se termine bien.",
              "Shows a Windows notification when the backup succeeds.");
            L("Réseau Browser++…",
              "Browser++ network…",
              "Retrouve les équipements du bloc Réseau, dont les NAS ajoutés par adresse IP.",
              "Finds the devices of the Network section, including NAS devices added by IP address.");
            // "Comparer" is registered after the longer "Comparer le contenu par empreinte (plus
            // lent)" row purely because of where it is written. The order of rows here decides
            // only the order of calls to HelpTips.Label.
            L("Comparer",
              "Compare",
              "Calcule, sans rien copier, ce que la sauvegarde du profil sélectionné va faire (onglet Comparaison).",
              "Works out, without copying anything, what the selected profile’s backup will do (Comparison tab).");
            // "Exécuter" and "Exécuter aussi avec la session Windows fermée (avancé)" are two
            // distinct labels with their own tips. Changing one never touches the other.
            L("Exécuter",
              "Run",
              "Lance maintenant la sauvegarde du profil sélectionné.",
              "Runs the selected profile’s backup now.");
            L("Pause / Reprendre",
              "Pause / Resume",
              "Suspend la sauvegarde en cours ; cliquez à nouveau pour la reprendre.",
              "Suspends the running backup; click again to resume it.");
            L("Dupliquer",
              "Duplicate",
              "Crée une copie du profil sélectionné, à renommer et à modifier.",
              "Creates a copy of the selected profile, to rename and edit.");
            // The spaces around the slash are part of the label, so "Activer/Désactiver" without
            // spaces would be a different string. The single-word "Activer" row in the licence
            // section is a separate entry.
            L("Activer / Désactiver",
              "Enable / Disable",
              "Active ou met en sommeil le profil sélectionné et sa planification.",
              "Enables or puts to sleep the selected profile and its schedule.");
            // "Supprimer…" here and "Supprimer les cochés…" in the duplicates section are distinct
            // strings. Each keeps its own pair of tips, which describe different confirmations.
            L("Supprimer…",
              "Delete…",
              "Supprime le profil sélectionné après confirmation ; les fichiers sauvegardés restent en place.",
              "Deletes the selected profile after confirmation; backed-up files stay in place.");
            // Five labels in the table start with "Exporter" ("Exporter…", the two report exports,
            // the extension export and the PDF export). Each is its own row with its own English
            // label.
            L("Exporter…",
              "Export…",
              "Enregistre les profils dans un fichier pour les reprendre sur un autre PC.",
              "Saves the profiles to a file to restore them on another PC.");
            L("Voir le bilan",
              "View report",
              "Affiche le détail de l’exécution sélectionnée : fichiers copiés, ignorés, supprimés et erreurs.",
              "Shows the details of the selected run: copied, ignored and deleted files and errors.");
            L("Actualiser les versions",
              "Refresh versions",
              "Relit la liste des anciennes versions disponibles.",
              "Reads the list of available previous versions again.");
            L("Restaurer les fichiers sélectionnés…",
              "Restore selected files…",
              "Remet les versions sélectionnées à leur place ou dans un dossier choisi.",
              "Puts the selected versions back in place or into a chosen folder.");
            L("Journal des erreurs…",
              "Error log…",
              "Affiche la liste des fichiers en erreur et la raison de chaque échec.",
              "Shows the files in error and the reason for each failure.");
            // The two report-export rows here differ only after "Exporter". Their tips spell out
            // the difference (every report line versus only the lines visible under the current
            // filters), and nothing in the code links them.
            L("Exporter le bilan complet…",
              "Export full report…",
              "Enregistre toutes les lignes du bilan dans un fichier texte.",
              "Saves every line of the report to a text file.");
            L("Exporter la liste filtrée…",
              "Export filtered list…",
              "Enregistre seulement les lignes visibles avec les filtres actuels.",
              "Saves only the lines shown with the current filters.");
            L("Actualiser le réseau",
              "Refresh network",
              "Recherche de nouveau les ordinateurs et NAS du réseau local.",
              "Searches the local network for computers and NAS devices again.");
            L("Nouveau dossier…",
              "New folder…",
              "Crée un dossier dans l’emplacement réseau affiché.",
              "Creates a folder in the network location shown.");
            L("Choisir ce dossier",
              "Choose this folder",
              "Retient le dossier réseau affiché comme destination.",
              "Uses the network folder shown as the destination.");
            // This row and the next two all begin with "Tous les sous-dossiers" and differ only by
            // their endings ("", " cochés", " non cochés"). All three are registered, in that
            // order, as independent rows.
            L("Tous les sous-dossiers",
              "All subfolders",
              "Cochée : tous les sous-dossiers, présents et futurs, sont sauvegardés. Décochée : seuls les sous-dossiers cochés le sont.",
              "Ticked: every sub-folder, present and future, is backed up. Cleared: only the ticked sub-folders are.");
            L("Tous les sous-dossiers cochés",
              "All checked subfolders",
              "Montre dans la liste les sous-dossiers cochés.",
              "Shows the ticked sub-folders in the list.");
            L("Tous les sous-dossiers non cochés",
              "All unchecked subfolders",
              "Montre dans la liste les sous-dossiers non cochés.",
              "Shows the unticked sub-folders in the list.");

            // ===================== Renommage en lot =====================
            L("Définir la même valeur pour tous (sinon : transformer la valeur actuelle)",
              "Set the same value for all (otherwise: transform the current value)",
              "Cochée : la valeur saisie remplace celle de chaque fichier. Décochée : la valeur actuelle de chaque fichier est transformée (casse, numérotation…).",
              "Ticked: the value entered replaces each file’s value. Cleared: each file’s current value is transformed (case, numbering…).");
            // From here through "Appliquer l’aperçu" the rows cover batch renaming. Like the
            // backup rows, they all pass a non-null English label.
            L("Ignorer la casse",
              "Ignore case",
              "Trouve le texte recherché sans distinguer majuscules et minuscules.",
              "Finds the text without telling capitals and lower case apart.");
            L("Inclure les fichiers des dossiers sélectionnés et de leurs sous-dossiers (sans suivre les liens)",
              "Include files in selected folders and their subfolders (without following links)",
              "Traite aussi les fichiers contenus dans les dossiers sélectionnés, à tous les niveaux.",
              "Also processes the files inside the selected folders, at every level.");
            L("Détail des erreurs",
              "Error details",
              "Affiche les fichiers qui n’ont pas pu être modifiés et pourquoi.",
              "Shows the files that could not be changed and why.");
            // The apostrophe in "Appliquer l’aperçu" is the typographic ’, not the ASCII '. A
            // string typed with ' does not compare equal to this label in C#. The same applies to
            // every label and tip in the table that uses ’.
            L("Appliquer l’aperçu",
              "Apply preview",
              "Enregistre dans les fichiers les nouvelles valeurs montrées par l’aperçu ; l’opération peut être annulée (Ctrl+Z).",
              "Writes the new values shown in the preview to the files; the operation can be undone (Ctrl+Z).");

            // ===================== Attributs d'un fichier =====================
            L("Lecture seule",
              "Read-only",
              "Empêche la modification du fichier.",
              "Prevents the file from being changed.");
            L("Caché",
              "Hidden",
              "Masque le fichier dans l’Explorateur quand les éléments cachés ne sont pas affichés.",
              "Hides the file in Explorer when hidden items are not shown.");
            // The French and English labels are the same word here, and both are passed anyway.
            // The row still sends four strings like every other.
            L("Archive",
              "Archive",
              "Marque le fichier comme à sauvegarder ; utilisé par certains logiciels de sauvegarde.",
              "Marks the file as needing backup; used by some backup software.");
            L("Effacer les valeurs personnelles",
              "Remove personal values",
              "Retire les propriétés personnelles (auteur, commentaires…) des fichiers sélectionnés.",
              "Removes personal properties (author, comments…) from the selected files.");

            // ===================== Collage avec conflits =====================
            L("Non · conserver tous les fichiers existants", null,
              "Les fichiers déjà présents à destination sont gardés ; seuls les nouveaux sont copiés.",
              "Files already at the destination are kept; only new ones are copied.");
            // Every one of the seven rows in the paste-conflict section passes null as the English
            // label while still giving an English tip. The null is forwarded untouched by L.
            L("Oui · remplacer tous les fichiers existants", null,
              "Les fichiers déjà présents à destination sont remplacés par ceux copiés.",
              "Files already at the destination are replaced by the copied ones.");
            // This label uses a comma after "Oui", while the two rows before it use a middle dot
            // "·" between the answer and the rest. Each form is kept exactly as written in its own
            // row.
            L("Oui, sous conditions…", null,
              "Remplace seulement les fichiers qui répondent aux conditions cochées ci-dessous.",
              "Replaces only the files that meet the conditions ticked below.");
            L("Le fichier à destination est plus ancien que celui à copier", null,
              "Remplace quand le fichier à destination a une date de modification plus ancienne.",
              "Replaces when the destination file has an older modified date.");
            // The two condition rows here differ only in "plus ancien" versus "plus petit". Their
            // tips describe the comparison in words only; no date or size is compared in this
            // class.
            L("Le fichier à destination est plus petit que celui à copier", null,
              "Remplace quand le fichier à destination est plus petit.",
              "Replaces when the destination file is smaller.");
            L("Annuler le collage", null,
              "Abandonne le collage : rien n’est copié.",
              "Gives up the paste: nothing is copied.");
            L("Continuer la copie", null,
              "Copie avec le choix fait pour les fichiers déjà présents.",
              "Copies using the choice made for files already present.");

            // ===================== Paramètres de la montre-horloge =====================
            L("Afficher l’horloge", "Show clock",
              "Affiche le cadran quand la souris survole le grand logo.",
              "Shows the clock face when the mouse hovers over the large logo.");
            // From the clock section on, many rows put the French and English labels on one source
            // line. That is layout only; the argument order L expects is unchanged.
            L("Tic-tac", "Tick-tock",
              "Fait entendre le tic-tac tant que le cadran est affiché.",
              "Plays a tick-tock while the clock face is shown.");
            L("Afficher le lieu", "Show location",
              "Écrit le lieu sous le cadran.",
              "Writes the location under the clock face.");
            // The times in these tips, 14:00 and 2:00 PM, are fixed example text written into the
            // strings. They are not built from the clock or from a culture setting, so they stay
            // the same whatever the current time or locale.
            L("Format 24 heures", "24-hour format",
              "Cochée : 14:00. Décochée : 2:00 PM.",
              "Ticked: 14:00. Cleared: 2:00 PM.");
            L("Afficher les secondes", "Show seconds",
              "Ajoute la trotteuse et les secondes.",
              "Adds the seconds hand and seconds.");
            L("Afficher la date", "Show date",
              "Écrit la date du jour sous le cadran.",
              "Writes today’s date under the clock face.");
            L("Afficher la fête du jour", "Show name day",
              "Écrit la fête du jour, d’après le calendrier français embarqué.",
              "Writes today’s name day, from the embedded French calendar.");
            // "(Internet)" is part of the French label and "(Internet)" of the English one. Both
            // tips mention the network need only as text; this class makes no connection.
            L("Afficher la météo (Internet)", "Show weather (Internet)",
              "Affiche la météo du lieu choisi ; demande une connexion Internet.",
              "Shows the weather for the chosen place; needs an Internet connection.");
            L("Rechercher une ville", "Search for a city",
              "Cherche la ville saisie pour la météo.",
              "Looks up the city entered for the weather.");
            L("Détecter ma position", "Detect my location",
              "Utilise la localisation de Windows pour trouver votre ville.",
              "Uses Windows location to find your town.");

            // ===================== Thèmes de couleurs personnalisés =====================
            L("Parcourir un EXE, une DLL ou un ICO…", "Browse an EXE, DLL or ICO…",
              "Choisit un fichier qui contient des icônes pour les afficher dans la liste.",
              "Chooses a file containing icons to show them in the list.");
            L("Choisir une image…", "Choose an image…",
              "Choisit l’image de fond du thème personnalisé.",
              "Chooses the background image of the custom theme.");
            // The theme section mixes both forms. This row and the next two pass null as the
            // English label, while the icon, image and import/export rows around them pass an
            // English label.
            L("Afficher les extensions de fichiers", null,
              "Montre la fin des noms de fichiers (.jpg, .pdf…).",
              "Shows the end of file names (.jpg, .pdf…).");
            L("Colorer les extensions dans les panneaux", null,
              "Écrit chaque extension dans la couleur définie dans la liste ci-dessous.",
              "Writes each extension in the colour set in the list below.");
            L("Ajouter une couleur…", null,
              "Associe une couleur à une ou plusieurs extensions.",
              "Links a colour to one or more extensions.");
            L("Exporter les extensions…", "Export extensions…",
              "Enregistre les couleurs d’extensions dans un fichier.",
              "Saves the extension colours to a file.");
            L("Importer les extensions…", "Import extensions…",
              "Reprend des couleurs d’extensions depuis un fichier.",
              "Restores extension colours from a file.");

            // ===================== Espace disque (TreeSize) =====================
            L("Analyser", "Scan",
              "Mesure la place occupée par chaque dossier et fichier de l’emplacement choisi.",
              "Measures the space used by each folder and file of the chosen location.");
            // The "++" is plain characters inside the label. The English label keeps the same name
            // unchanged.
            L("Afficher dans Browser++", "Show in Browser++",
              "Ouvre l’élément sélectionné dans le panneau actif.",
              "Opens the selected item in the active pane.");
            L("Mettre à la corbeille…", "Move to Recycle Bin…",
              "Envoie l’élément sélectionné à la corbeille après confirmation.",
              "Sends the selected item to the Recycle Bin after confirmation.");
            L("Vue d’ensemble", "Overview",
              "Revient à la carte du dossier analysé tout entier.",
              "Goes back to the map of the whole scanned folder.");
            // One row serves a control whose tip describes two states (full size and back). The
            // label text itself is fixed here and is not switched by this class.
            L("Agrandir la carte", "Expand map",
              "Donne toute la place à la carte, ou la remet à sa taille.",
              "Gives the map all the space, or puts it back to its size.");
            L("Toutes les extensions", "All extensions",
              "Retire le filtre par extension.",
              "Removes the extension filter.");
            L("Exporter en PDF…", "Export to PDF…",
              "Enregistre le rapport technique du disque en PDF.",
              "Saves the disk technical report as a PDF.");

            // ===================== Doublons =====================
            L("Annuler la recherche", "Cancel scan",
              "Interrompt la recherche de doublons en cours.",
              "Stops the running duplicate search.");
            // "Afficher dans le panneau", "Ouvrir dans le panneau" and "Afficher dans le dossier"
            // look alike but are three separate rows with different tips. Editing one by mistake
            // in place of another would compile without complaint.
            L("Afficher dans le panneau", "Show in pane",
              "Ouvre le dossier du fichier sélectionné dans le panneau actif.",
              "Opens the selected file’s folder in the active pane.");
            L("Cocher par groupe", "Check one per group",
              "Dans chaque groupe de doublons, coche un fichier selon le critère choisi à gauche.",
              "In each duplicate group, ticks one file according to the criterion chosen on the left.");
            L("Supprimer les cochés…", "Delete checked…",
              "Supprime les fichiers cochés, après confirmation.",
              "Deletes the ticked files, after confirmation.");
            // The keep and delete rows for checked files are mirror images in their tips. Each
            // keeps its own confirmation wording, and the two are not linked in code.
            L("Conserver les cochés…", "Keep checked…",
              "Garde les fichiers cochés et supprime les autres fichiers de leurs groupes, après confirmation.",
              "Keeps the ticked files and deletes the other files of their groups, after confirmation.");

            // ===================== Lecteurs réseau =====================
            L("Déconnecter", "Disconnect",
              "Retire le lecteur FTP connecté.",
              "Removes the connected FTP drive.");
            L("Connecter le lecteur", "Connect drive",
              "Associe l’emplacement à la lettre de lecteur choisie.",
              "Maps the location to the chosen drive letter.");
            L("Actualiser les lettres", "Refresh drive letters",
              "Relit les lettres de lecteur libres.",
              "Reads the free drive letters again.");
            // "Déconnecter" a few rows up and this longer "Déconnecter le lecteur sélectionné" are
            // distinct labels with different tips. One mentions an FTP drive, the other a drive
            // picked from a list.
            L("Déconnecter le lecteur sélectionné", "Disconnect selected drive",
              "Retire le lecteur réseau choisi dans la liste.",
              "Removes the network drive chosen in the list.");
            L("Mémoriser le mot de passe", "Remember password",
              "Garde le mot de passe dans le coffre d’identifiants de Windows pour la prochaine connexion.",
              "Keeps the password in the Windows credential store for the next connection.");
            // This is the only row in the drive section that passes null as the English label; the
            // rows around it all pass one.
            L("Associer la Freebox…", null,
              "Autorise Browser++ à lire les informations Wi-Fi de la Freebox (validation sur l’écran de la box).",
              "Lets Browser++ read the Freebox Wi-Fi information (confirm on the box display).");
            L("Échanger avec un iPhone…", "Exchange files with an iPhone…",
              "Explique comment ouvrir un dossier partagé de ce PC depuis l’application Fichiers de l’iPhone.",
              "Explains how to open a shared folder of this PC from the iPhone Files app.");
            L("Actualiser les partages", "Refresh shares",
              "Relit les dossiers partagés de ce PC.",
              "Reads this PC’s shared folders again.");
            L("Copier l’adresse", "Copy address",
              "Copie l’adresse smb:// à saisir sur l’iPhone.",
              "Copies the smb:// address to enter on the iPhone.");
            L("Ouvrir dans le panneau", "Open in pane",
              "Ouvre le dossier partagé dans le panneau actif.",
              "Opens the shared folder in the active pane.");
            L("Partage Windows…", "Windows sharing…",
              "Ouvre la fenêtre de partage avancé de Windows pour ce dossier.",
              "Opens the Windows advanced sharing window for this folder.");

            // ===================== Recherche réseau (NetCrawler) =====================
            L("Découvrir", "Discover",
              "Recherche les appareils présents sur le réseau choisi.",
              "Searches the chosen network for devices.");
            // The label names three protocols inside one string. The English tip adds that the
            // check is slower, wording that matches the French tip.
            L("Vérifier SMB, HTTP et HTTPS", "Check SMB, HTTP and HTTPS",
              "Teste en plus, pour chaque appareil, les partages de fichiers et les pages web ; plus lent.",
              "Also tests file sharing and web pages on each device; slower.");
            L("Ouvrir les partages…", "Open shares…",
              "Affiche les dossiers partagés de l’appareil sélectionné.",
              "Shows the shared folders of the selected device.");
            // "Enregistrer en PDF…" here and "Enregistrer sous…" in the macro section share their
            // first word only. They are unrelated rows.
            L("Enregistrer en PDF…", "Save as PDF…",
              "Enregistre la grille des appareils en PDF.",
              "Saves the device grid as a PDF.");
            L("Recharger une grille…", "Reload a grid…",
              "Rouvre une grille d’appareils enregistrée auparavant.",
              "Opens a previously saved device grid.");
            L("Modifier le nom…", "Edit name…",
              "Donne un nom parlant à l’appareil sélectionné.",
              "Gives the selected device a meaningful name.");

            // ===================== Licence =====================
            L("Copier le code", "Copy code",
              "Copie le code de ce PC, à envoyer pour obtenir une clé.",
              "Copies this PC’s code, to send to get a key.");
            L("Importer une clé…", "Import key…",
              "Choisit le fichier de clé de licence reçu.",
              "Chooses the licence key file you received.");
            // This single-word "Activer" row is distinct from "Activer / Désactiver" in the backup
            // section and from the scheduling label that also begins with "Activer".
            L("Activer", "Activate",
              "Active la licence avec la clé saisie.",
              "Activates the licence with the key entered.");
            L("Vérifier la connexion", "Check connection",
              "Contacte de nouveau le service de licence.",
              "Contacts the licence service again.");
            L("Télécharger", "Download",
              "Ouvre la page de téléchargement de la nouvelle version.",
              "Opens the download page of the new version.");
            // The 24-hour delay exists here only as text in the label and tips. Nothing in this
            // class schedules or stores a reminder.
            L("Me le rappeler dans 24 h", "Remind me in 24 hours",
              "Ferme ce message ; il reviendra dans 24 heures.",
              "Closes this message; it will come back in 24 hours.");

            // ===================== Lecteur multimédia =====================
            L("Lecture automatique", "Automatic page turning",
              "Tourne les pages toutes seules au rythme de la lecture.",
              "Turns the pages by itself at the reading pace.");
            L("Effacer le commentaire", "Clear comment",
              "Retire le commentaire des éléments sélectionnés.",
              "Removes the comment from the selected items.");
            // The previous-page and next-page rows are symmetric. Each is registered separately,
            // so both need the same edit if their wording changes.
            L("Page précédente", "Previous page",
              "Affiche la page précédente du document.",
              "Shows the previous page of the document.");
            L("Page suivante", "Next page",
              "Affiche la page suivante du document.",
              "Shows the next page of the document.");

            // ===================== Divers =====================
            L("Annuler le test", null,
              "Interrompt la mesure du débit Internet.",
              "Stops the Internet speed test.");
            // All four rows in the miscellaneous section pass null as the English label, like the
            // paste-conflict section.
            L("Afficher dans le dossier", null,
              "Ouvre l’Explorateur sur la vidéo créée.",
              "Opens Explorer on the video created.");
            L("Ce répertoire uniquement", null,
              "Applique le profil de colonnes au seul dossier affiché.",
              "Applies the column profile to the folder shown only.");
            // The two column-profile rows differ by "uniquement" versus "et tous ses
            // sous-dossiers". The scope they describe lives only in the tip text.
            L("Ce répertoire et tous ses sous-dossiers", null,
              "Applique le profil de colonnes au dossier affiché et à tous ses sous-dossiers.",
              "Applies the column profile to the folder shown and all its sub-folders.");

            // ===================== Fenêtre MacroBrowser++ =====================
            L("Ouvrir…", "Open…",
              "Ouvre un script de macro.",
              "Opens a macro script.");
            // The French "Vérifier" is paired with the English "Validate", not "Verify". It is
            // also distinct from "Vérifier la connexion" and "Vérifier le contenu après copie",
            // which are separate rows.
            L("Vérifier", "Validate",
              "Contrôle la syntaxe du script sans l’exécuter.",
              "Checks the script syntax without running it.");
            L("Tester", "Test",
              "Exécute le script pour le voir fonctionner.",
              "Runs the script to see it work.");
            L("Sauvegarder", "Save",
              "Enregistre le script sous son nom actuel.",
              "Saves the script under its current name.");
            L("Enregistrer sous…", "Save as…",
              "Enregistre le script sous un autre nom.",
              "Saves the script under another name.");
            L("Audio…", "Audio…",
              "Insère un fichier audio à jouer pendant la macro.",
              "Inserts an audio file to play during the macro.");
            L("Avatar…", "Avatar…",
              "Insère une vidéo d’avatar affichée pendant la macro.",
              "Inserts an avatar video shown during the macro.");
            // Like "Audio…" and "Avatar…" just above, this row uses the same label text in French
            // and English, each ending with the single-character ellipsis.
            L("SRT…", "SRT…",
              "Insère un fichier de sous-titres SRT.",
              "Inserts an SRT subtitle file.");
            L("Exemple", "Example",
              "Remplace le script par un exemple commenté.",
              "Replaces the script with a commented example.");
            L("Afficher le curseur (lecture)", "Show cursor (playback)",
              "Montre le pointeur de la souris pendant la lecture des macros.",
              "Shows the mouse pointer while macros play.");
            // The cursor and avatar rows both end with "(lecture)" in French and "(playback)" in
            // English, and each is registered on its own.
            L("Afficher l’avatar (lecture)", "Show avatar (playback)",
              "Montre la vidéo d’avatar pendant la lecture des macros.",
              "Shows the avatar video while macros play.");
            // The leading "●" and the two spaces after it are part of this label, so the label is
            // not just "Enregistrer une macro". It is the only row in the macro section with a
            // null English label, and it is the last call Register makes.
            L("●  Enregistrer une macro", null,
              "Commence ou arrête l’enregistrement de vos actions en macro.",
              "Starts or stops recording your actions as a macro.");
        }
    }
}
