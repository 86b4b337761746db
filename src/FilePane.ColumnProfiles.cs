/*
 * Keeps each directory's columns, sort, display mode and zoom in the personal store and offers the
 * menus and dialogs that change them. ChangedView compares the live view with the stored one,
 * saves it, and gives History a pair of delegates that re-save and restore either state. Column
 * profiles are named view snapshots: applying one replaces columns, order, widths and sort, keeps
 * each directory's own display mode and zoom, and can cover a whole subtree scanned on a
 * background task. Folder sizes are kept current by a FileSystemWatcher whose events fill a
 * concurrent dirty set and restart a background timer, so a burst of changes is measured once.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace ExplorateurPlus {
public sealed partial class FilePane : Border {
	void ChangedView() {
		// Programmatic column edits set columnsChanging so their width and order changes are not
		// saved or recorded as user actions.
		if (columnsChanging) return;
		// The pending debounced width save is handled by this call, so the timer must not fire a
		// second save.
		widthSaveTimer.Stop();
		if (CurrentPath!=null) {
			try {
				var path=CurrentPath;
				// A directory with no stored view is compared against the default settings.
				var before=personalStore.Read().FindDirectoryView(path) ?? FileViewSettings.Default();
				var after=CaptureView();
				// Columns are compared in order as "key|width|autosize" strings, with the width in
				// round-trip invariant form. For example, a Name column 120.5 wide gives
				// "Name|120.5|False", so reordering or resizing any column counts as a change.
				var changed=before.SortKey!=after.SortKey || before.Descending!=after.Descending ||
					before.DisplayMode!=after.DisplayMode || before.Zoom!=after.Zoom ||
					!before.Columns.Select(c=>c.Key+"|"+c.Width.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+"|"+c.AutoSize).SequenceEqual(
						after.Columns.Select(c=>c.Key+"|"+c.Width.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+"|"+c.AutoSize));
				// Used for both history directions: it stores the given view and refreshes the
				// pane only if it still shows the same directory, compared case-insensitively.
				Action<FileViewSettings> apply=delegate(FileViewSettings view) {
					personalStore.SaveDirectoryView(path,view,this);
					if (CurrentPath!=null && string.Equals(CurrentPath,path,StringComparison.OrdinalIgnoreCase)) {
						RestoreView(view);
					}
					if (ViewChanged!=null) ViewChanged();
				};
				// The current view is saved even when nothing differs, but a history entry is
				// added only for a real change and while History.Running is false.
				personalStore.SaveDirectoryView(path,after,this);
				if (History!=null && !History.Running && changed) {
					History.RecordApplied("les colonnes et l’affichage",
						delegate { apply(before); return Task.FromResult(0); },
						delegate { apply(after); return Task.FromResult(0); },null);
				}
			} catch (Exception ex) {
				// A failure only shows a status message. ViewChanged below is still raised.
				status("Colonnes non mémorisées : "+ex.Message);
			}
		}
		if (ViewChanged!=null) ViewChanged();
	}

	/// <summary>
	/// Removing a value-changed handler needs the same delegate instance that was added, so
	/// widthWatchers keeps it per column.
	/// </summary>
	void UnwatchColumn(GridViewColumn column) {
		EventHandler handler;
		if (widthWatchers.TryGetValue(column,out handler)) {
			DependencyPropertyDescriptor.FromProperty(GridViewColumn.WidthProperty,typeof(GridViewColumn)).RemoveValueChanged(column,handler);
			widthWatchers.Remove(column);
		}
	}
	
	void OnDirectoryViewChanged(string path,FileViewSettings view,object origin) {
		// Notifications this pane sent itself, or ones for another directory, are ignored.
		// Otherwise another pane changed this directory's view, and it is shown here too.
		if (origin==this || CurrentPath==null || !string.Equals(CurrentPath,path,StringComparison.OrdinalIgnoreCase)) return;
		RestoreView(view);
		if (ViewChanged!=null) ViewChanged();
	}
	
	internal void SavePendingColumnWidths() {
		// An enabled timer means a width change is still waiting to be saved, so it is saved now.
		if (widthSaveTimer.IsEnabled) ChangedView();
	}

	void DetachViewNotifications() {
		// This must run before the timer is stopped, because it uses IsEnabled to know whether a
		// save is pending.
		SavePendingColumnWidths();
		widthSaveTimer.Stop();
		personalStore.DirectoryViewChanged-=OnDirectoryViewChanged;
		ThumbnailService.Changed-=UpdateDisplay;
		DetachComments();
		CancelFolderSizesAndCounts();
		// Copied to an array because UnwatchColumn removes entries from widthWatchers while the
		// loop runs.
		foreach (GridViewColumn column in widthWatchers.Keys.ToArray()) UnwatchColumn(column);
	}

	// The Path column only exists while a search is displayed. On an ordinary
	// folder listing (the common case) it stays out of the way entirely.
	void UpdateSearchColumn(bool show) {
		if (fileView==null) return;
		// The previous flag is restored in the finally block, so a caller that already set
		// columnsChanging keeps it set after this returns.
		bool changing=columnsChanging;
		columnsChanging=true;
		try {
			if (show && !fileView.Columns.Contains(locationColumn)) {
				// It is a file's location, so the parent folder is what matters:
				// the file name appears to its left.
				fileView.Columns.Add(MakeColumn(FileColumn.Find("ParentPath"),245));
				// Marks the column as added here, so only an automatically added location column
				// is removed when the search ends.
				automaticLocation=true;
			} else if (!show && automaticLocation) {
				UnwatchColumn(locationColumn);
				fileView.Columns.Remove(locationColumn);
				automaticLocation=false;
			}
		} finally { columnsChanging=changing; }
	}
	
	public ContextMenu CreateColumnMenu(string key) {
		var menu=new ContextMenu();
		Action populate=null;
		// The first call builds every item. Later calls, made each time the menu opens, only
		// refresh the check marks from VisibleColumns, so changes made elsewhere are shown.
		populate=delegate {
			if (menu.Items.Count==0) {
				foreach (var column in FileColumn.All) {
					var item=new MenuItem();
					item.Header=column.Label;
					item.Tag=column.Key;
					item.IsCheckable=true;
					// The Name column cannot be hidden from the menu.
					item.IsEnabled=column.Key!="Name";
					item.IsChecked=VisibleColumns.Contains(column.Key);
					// A per-iteration copy of the key, so each Click handler toggles its own
					// column.
					string targetKey=column.Key;
					item.Click+=delegate { SetColumnVisible(targetKey,item.IsChecked); };
					menu.Items.Add(item);
				}
				menu.Items.Add(new Separator());
				menu.Items.Add(new MenuItem{Header=L10n.T("Choisir les colonnes…"),Command=new ActionCommand(ChooseColumns)});
			} else {
				foreach (object entry in menu.Items) {
					var item=entry as MenuItem;
					if (item!=null && item.IsCheckable) item.IsChecked=VisibleColumns.Contains((string)item.Tag);
				}
			}
		};
		populate();
		menu.Opened+=delegate { populate(); };
		return menu;
	}
	
	void ChooseColumns() {
		var dialog=Ui.Dialog(Window.GetWindow(this),L10n.T("Choisir les colonnes"),540);
		dialog.SizeToContent=SizeToContent.Manual;
		// The dialog is at most 680 units tall, or the work-area height if that is smaller. The
		// list scrolls inside it.
		dialog.Height=Math.Min(680,SystemParameters.WorkArea.Height);
		var panel=new DockPanel{Margin=new Thickness(22)};
		var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,14,0,0)};
		var choices=new Dictionary<string,CheckBox>();
		buttons.Children.Add(Ui.Button(L10n.T("Enregistrer"),delegate {
			// Save applies every checkbox, including unchanged ones. Closing with Cancel changes
			// nothing.
			foreach (var choice in choices) SetColumnVisible(choice.Key,choice.Value.IsChecked==true);
			dialog.Close();
		}));
		var cancel=Ui.Button(L10n.Cancel,delegate {dialog.Close();});
		cancel.IsCancel=true;
		buttons.Children.Add(cancel);
		DockPanel.SetDock(buttons,Dock.Bottom);
		panel.Children.Add(buttons);
		var stack=new StackPanel();
		foreach (var column in FileColumn.All) {
			var check=new CheckBox{Content=column.Label,IsChecked=VisibleColumns.Contains(column.Key),IsEnabled=column.Key!="Name",Margin=new Thickness(5,6,5,6)};
			choices[column.Key]=check;
			stack.Children.Add(check);
		}
		panel.Children.Add(new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
		dialog.Content=panel;
		dialog.ShowDialog();
	}
	
	public void SaveColumnProfile(string name) {
		var view=CaptureView();
		// The whole captured view is stored under the name, including display mode and zoom, which
		// ApplyColumnProfile later replaces.
		personalStore.Update(delegate(Preferences p) { p.SaveColumnProfile(name,view); });
		status("Profil de colonnes enregistré : "+name.Trim());
	}
	
	public bool ApplyColumnProfile(string name) {
		// Profile names are matched without regard to case.
		var profile=personalStore.Read().ColumnProfiles.FirstOrDefault(delegate(ColumnProfile p) {
			return string.Equals(p.Name,name,StringComparison.OrdinalIgnoreCase);
		});
		if (profile==null || profile.View==null) return false;
		// Works on a copy so the stored profile is not changed by the overrides below.
		var view=profile.View.Copy();
		// A profile is columns, order, widths and sort. The presentation of each
		// directory remains tied to that directory.
		view.DisplayMode=displayMode;
		view.Zoom=zoom;
		RestoreView(view);
		// Saves the new view and records it in history as one undoable change.
		ChangedView();
		status("Profil de colonnes appliqué à ce répertoire : "+profile.Name);
		return true;
	}

	void AskApplyColumnProfile(string name) {
		if (CurrentPath==null) return;
		// Any pending width change is saved first, so the stored view read for the target during
		// the scan is current.
		if (widthSaveTimer.IsEnabled) ChangedView();
		string target=CurrentPath;
		var dialog=Ui.Dialog(Window.GetWindow(this),L10n.T("Appliquer un profil de colonnes"),680);
		var panel=new StackPanel{Margin=new Thickness(24)};
		panel.Children.Add(Ui.Text(name,20,"#192C43"));
		panel.Children.Add(Ui.Text(target,13,"#64748B"));
		var single=new RadioButton{Content=L10n.T("Ce répertoire uniquement"),GroupName="ProfileScope",IsChecked=true,Margin=new Thickness(0,8,0,12)};
		var recursive=new RadioButton{Content=L10n.T("Ce répertoire et tous ses sous-dossiers"),GroupName="ProfileScope",Margin=new Thickness(0,0,0,16)};
		string server;
		// The subtree option is disabled for network paths, as NetworkPath.TryHost reports them.
		recursive.IsEnabled=!NetworkPath.TryHost(target,out server);
		panel.Children.Add(single); panel.Children.Add(recursive);
		panel.Children.Add(Ui.Text(L10n.T("Colonnes, ordre, largeurs et tri seront appliqués. Le mode d’affichage et le zoom de chaque répertoire sont conservés. Les liens et dossiers inaccessibles ne sont pas parcourus."),13,"#64748B"));
		var progress=Ui.Text("",13,"#64748B");
		panel.Children.Add(progress);
		var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
		bool working=false,committing=false;
		CancellationTokenSource cancellation=null;
		Button apply=null;
		var cancel=Ui.Button(L10n.Cancel,delegate {
			// During the scan this button only requests cancellation. Otherwise it closes the
			// dialog without applying anything.
			if (working) { if (cancellation!=null) cancellation.Cancel(); progress.Text=L10n.T("Annulation…"); return; }
			dialog.DialogResult=false;
		});
		// Esc may stop a search, but it must not dismiss an explicit dialog
		// or interrupt a directory tree that is being changed.
		cancel.IsCancel=false;
		apply=Ui.Button("Appliquer",async delegate {
			if (working) return;
			working=true; committing=false;
			cancellation=new CancellationTokenSource();
			if (apply!=null) apply.IsEnabled=false;
			cancel.Content=L10n.T("Annuler");
			bool deep=recursive.IsChecked==true;
			single.IsEnabled=false; recursive.IsEnabled=false;
			progress.Text=L10n.T("Recherche des répertoires à adapter…");
			var views=new List<KeyValuePair<string,FileViewSettings>>();
			try {
				views.Add(new KeyValuePair<string,FileViewSettings>(target,personalStore.Read().FindDirectoryView(target)??FileViewSettings.Default()));
				await Task.Run(delegate {
					// Runs on a pool thread. The enumeration skips reparse points and continues
					// only while no cancellation is requested. Progress is updated through the
					// dispatcher after each directory.
					foreach (string child in NetworkPath.EnumerateDirectoriesWithoutReparsePoints(target,deep,d=>!cancellation.IsCancellationRequested)) {
						var view=personalStore.Read().FindDirectoryView(child);
						views.Add(new KeyValuePair<string,FileViewSettings>(child,view==null?FileViewSettings.Default():view.Copy()));
						if (cancellation.IsCancellationRequested) break;
						Dispatcher.Invoke(delegate { progress.Text=L10n.T("Trouvés : ")+views.Count; });
					}
					// Cancellation surfaces as OperationCanceledException, so the catch below can
					// restore the buttons and report it.
					if (cancellation.IsCancellationRequested) throw new OperationCanceledException();
				});
			} catch (OperationCanceledException) { working=false; if (apply!=null) apply.IsEnabled=true; cancel.Content=L10n.T("Annuler"); progress.Text=L10n.T("Opération annulée."); return; }
			catch (Exception ex) { working=false; if (apply!=null) apply.IsEnabled=true; cancel.Content=L10n.T("Annuler"); progress.Text=ex.Message; return; }
			// If the dialog was closed during the scan, nothing is written.
			if (!dialog.IsVisible) return;
			// The profile is read again because it may have been renamed or deleted while the scan
			// ran.
			var profile=personalStore.Read().ColumnProfiles.FirstOrDefault(delegate(ColumnProfile p) {
				return string.Equals(p.Name,name,StringComparison.OrdinalIgnoreCase);
			});
			if (profile==null || profile.View==null) { working=false; progress.Text=L10n.T("Le profil n’existe plus."); return; }
			// From here on, closing and Escape are blocked until every directory has been written.
			committing=true;
			int changed=0;
			foreach (var item in views) {
				var view=profile.View.Copy();
				var scopedByName=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
				// Scoped filters take their names and scopes from the profile but keep each
				// directory's own expressions, matched by name without regard to case. A directory
				// with "Images" set to "*.png" and a profile listing "Images" and "Docs" ends up
				// with "*.png" and "".
				foreach (var old in item.Value.ScopedFilters) scopedByName[old.Name]=old.Expression;
				view.ScopedFilters=profile.View.ScopedFilters.Select(t=>new ScopedFilter{Name=t.Name,Scope=t.Scope,Expression=scopedByName.ContainsKey(t.Name)?scopedByName[t.Name]:""}).ToList();
				// A profile is a set of columns. Each directory keeps its own
				// presentation, so copied columns cannot cause a view change.
				view.DisplayMode=item.Value.DisplayMode;
				view.Zoom=item.Value.Zoom;
				// Saved with this pane as origin, so this pane's own change handler ignores the
				// writes.
				personalStore.SaveDirectoryView(item.Key,view,this);
				changed++;
				status(L10n.T("Profil de colonnes appliqué : ")+item.Key);
			}
			NotifyFiltersChanged();
			// The pane is refreshed only when it still shows the target directory itself.
			bool refresh=CurrentPath!=null && string.Equals(CurrentPath,target,StringComparison.OrdinalIgnoreCase);
			committing=false; working=false;
			// Closes the dialog. committing is cleared just before, so the Closing handler allows
			// it.
			dialog.DialogResult=false;
			if (refresh) {
				NavigateTo(target);
				status(L10n.T("Profil appliqué à ")+changed+L10n.T(" répertoire(s)."));
			}
		});
		// Once the scan is complete we are writing the collection to disk.
		// Locking the dialog prevents losing that transaction and prevents
		// a second change from entering concurrently.
		dialog.Closing+=delegate(object sender,CancelEventArgs ce) {
			// While committing, every attempt to close is refused and the progress text explains
			// why.
			if (committing) { ce.Cancel=true; progress.Text=L10n.T("Enregistrement en cours…"); }
		};
		dialog.PreviewKeyDown+=delegate(object sender,KeyEventArgs ke) {
			if (ke.Key==Key.Escape && committing) {
				ke.Handled=true;
			}
		};
		buttons.Children.Add(apply);
		buttons.Children.Add(cancel);
		panel.Children.Add(buttons);
		dialog.Content=panel;
		dialog.ShowDialog();
	}
	
	void AskSaveColumnProfile() { AskSaveOrRenameColumnProfile(null); }
	
	public void ChangeColumnProfiles(Action<Preferences> change) {
		// Before and after are deep copies, so later store changes cannot alter what undo or redo
		// restores.
		var before=personalStore.Read().ColumnProfiles.Select(delegate(ColumnProfile p) {
			return new ColumnProfile{Name=p.Name,View=p.View.Copy()};
		}).ToList();
		personalStore.Update(change);
		var after=personalStore.Read().ColumnProfiles.Select(delegate(ColumnProfile p) {
			return new ColumnProfile{Name=p.Name,View=p.View.Copy()};
		}).ToList();
		if (History!=null) History.RecordApplied("les profils de colonnes",
			delegate {
				// Each replay copies the snapshot again, so the stored list never shares objects
				// with the snapshot and the entry can be replayed repeatedly.
				personalStore.Update(delegate(Preferences p) { p.ColumnProfiles=before.Select(c=>new ColumnProfile{Name=c.Name,View=c.View.Copy()}).ToList(); });
				return Task.FromResult(0);
			},
			delegate {
				personalStore.Update(delegate(Preferences p) { p.ColumnProfiles=after.Select(c=>new ColumnProfile{Name=c.Name,View=c.View.Copy()}).ToList(); });
				return Task.FromResult(0);
			},null);
	}
	
	void AskRenameColumnProfile(string name) { AskSaveOrRenameColumnProfile(name); }
	
	void AskSaveOrRenameColumnProfile(string original) {
		// A null original means saving a new profile. Otherwise the named profile is renamed.
		var dialog=Ui.Dialog(Window.GetWindow(this),L10n.T(original==null?"Enregistrer un profil de colonnes":"Renommer un profil de colonnes"),520);
		var panel=new StackPanel{Margin=new Thickness(24)};
		panel.Children.Add(Ui.Text(L10n.T("Nom du profil"),19,"#192C43"));
		var input=new TextBox{Text=original??"",Margin=new Thickness(0,0,0,16),MaxLength=80};
		panel.Children.Add(input);
		panel.Children.Add(Ui.Text(L10n.T("Le profil contient les colonnes, leur ordre, leurs largeurs et le tri. Il pourra être appliqué à un autre répertoire."),13,"#64748B"));
		var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
		buttons.Children.Add(Ui.Button(L10n.T("Enregistrer"),delegate {
			try {
				string requested=input.Text.Trim();
				// A rename goes through ChangeColumnProfiles so it can be undone. Saving a new
				// profile is not recorded in history.
				if (original!=null) { ChangeColumnProfiles(delegate(Preferences p) { p.RenameColumnProfile(original,requested); }); dialog.DialogResult=true; return; }
				if (personalStore.Read().ColumnProfiles.Any(delegate(ColumnProfile p) { return string.Equals(p.Name,requested,StringComparison.OrdinalIgnoreCase); })) {
					// Answering no leaves the dialog open so another name can be typed.
					if (MessageBox.Show(dialog,L10n.T("Remplacer le profil « ")+requested+" » ?","Profil existant",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) return;
				}
				SaveColumnProfile(requested);
				dialog.DialogResult=true;
			} catch (Exception ex) { MessageBox.Show(dialog,ex.Message,"Profil non enregistré",MessageBoxButton.OK,MessageBoxImage.Error); }
		}));
		var cancel=Ui.Button(L10n.T("Annuler"),delegate {dialog.Close();});
		cancel.IsCancel=true;
		buttons.Children.Add(cancel);
		panel.Children.Add(buttons);
		dialog.Content=panel;
		dialog.Loaded+=delegate { input.Focus(); input.SelectAll(); };
		dialog.ShowDialog();
	}

	void CancelColumnData() {
		// metadataVersion is incremented before the cancellation is signalled.
		metadataVersion++;
		if (metadataCancellation!=null) metadataCancellation.Cancel();
		CancelFolderSizesAndCounts();
		IsColumnDataLoading=false;
	}

	internal void UpdateFolderSizeWatch() {
		var path=CurrentPath;
		// Watching happens only with a positive refresh interval, folder sizes shown, and the pane
		// loaded and visible on a watchable path. Otherwise any existing watch is torn down.
		bool enabled=FolderSizes.RefreshSeconds>0 && ShowsFolderSizes && IsLoaded && IsVisible &&
			CanWatchFolderSizes(path);
		if (!enabled) { StopFolderSizeWatch(); return; }
		var interval=TimeSpan.FromSeconds(FolderSizes.RefreshSeconds);
		if (folderSizeTimer==null) {
			// Created once and reused. Its ticks run at Background priority on the UI thread.
			folderSizeTimer=new DispatcherTimer(DispatcherPriority.Background);
			folderSizeTimer.Tick+=delegate { RefreshChangedFolderSizes(); };
		}
		if (folderSizeTimer.Interval!=interval) folderSizeTimer.Interval=interval;
		// A watcher already on this path, compared case-insensitively, is kept. Only the interval
		// above may change.
		if (folderSizeWatcher!=null && string.Equals(folderSizeWatcher.Path,path,StringComparison.OrdinalIgnoreCase)) return;
		StopFolderSizeWatch();
		FileSystemWatcher watcher=null;
		try {
			watcher=new FileSystemWatcher(path) {
				IncludeSubdirectories=true,
				InternalBufferSize=65536,
				NotifyFilter=NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
			};
			// Each handler captures its own watcher, so events still arriving from a replaced
			// watcher are recognised and dropped in QueueFolderSizeRefresh.
			var current=watcher;
			FileSystemEventHandler changed=delegate(object sender,FileSystemEventArgs e) {
				MarkFolderSizeDirty(current,e.FullPath);
			};
			watcher.Created+=changed;
			watcher.Deleted+=changed;
			watcher.Changed+=changed;
			watcher.Renamed+=delegate(object sender,RenamedEventArgs e) {
				// A rename can change the size of both the old and the new location, so both are
				// marked.
				MarkFolderSizeDirty(current,e.OldFullPath);
				MarkFolderSizeDirty(current,e.FullPath);
			};
			watcher.Error+=delegate {
				Interlocked.Exchange(ref folderSizeEverything,1);
				QueueFolderSizeRefresh(current);
			};
			watcher.EnableRaisingEvents=true;
			folderSizeWatcher=watcher;
			// Cleared once installed, so the finally block disposes the watcher only when setup
			// failed. In that case no watcher is left running.
			watcher=null;
		} catch (IOException) { } catch (ArgumentException) { } catch (UnauthorizedAccessException) { } catch (Win32Exception) { } finally { if (watcher!=null) watcher.Dispose(); }
	}
	
	static bool CanWatchFolderSizes(string path) {
		// UNC paths starting with two backslashes are never watched.
		if (string.IsNullOrEmpty(path) || path.StartsWith(@"\\",StringComparison.Ordinal)) return false;
		try {
			var root=Path.GetPathRoot(path);
			// A drive root is refused: "C:\" and its root both trim to "C:". A path like
			// "D:\Photos" goes on to the drive type check.
			if (string.IsNullOrEmpty(root) || string.Equals(root.TrimEnd('\\'),path.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)) return false;
			var type=new DriveInfo(root).DriveType;
			// Only fixed and removable drives qualify, and the directory must exist.
			return (type==DriveType.Fixed || type==DriveType.Removable) && Directory.Exists(path);
		} catch (ArgumentException) { return false; }
		catch (IOException) { return false; }
		catch (UnauthorizedAccessException) { return false; }
	}
	
	void StopFolderSizeWatch() {
		if (folderSizeTimer!=null) folderSizeTimer.Stop();
		var watcher=folderSizeWatcher;
		folderSizeWatcher=null;
		if (watcher!=null) watcher.Dispose();
		// Pending changes from the old watch are discarded along with the full-refresh flag.
		folderSizeDirty.Clear();
		Interlocked.Exchange(ref folderSizeEverything,0);
	}

	void MarkFolderSizeDirty(FileSystemWatcher source,string path) {
		if (string.IsNullOrEmpty(path)) return;
		// Handlers run on watcher threads. Once MaxDirtyPaths paths are waiting, further paths are
		// not stored and the next refresh measures every folder row instead.
		if (folderSizeDirty.Count>=MaxDirtyPaths) Interlocked.Exchange(ref folderSizeEverything,1);
		else folderSizeDirty[path]=0;
		QueueFolderSizeRefresh(source);
	}
	
	void QueueFolderSizeRefresh(FileSystemWatcher source) {
		// folderSizeQueued lets only one dispatcher post be pending however many events arrive.
		if (Dispatcher.HasShutdownStarted || Interlocked.Exchange(ref folderSizeQueued,1)!=0) return;
		Dispatcher.BeginInvoke(DispatcherPriority.Background,new Action(delegate {
			Interlocked.Exchange(ref folderSizeQueued,0);
			if (folderSizeWatcher!=source || folderSizeTimer==null) return;
			// Restarting the timer pushes the measurement back by a full interval after the latest
			// event, so a burst of changes leads to one refresh.
			folderSizeTimer.Stop(); folderSizeTimer.Start();
		}));
	}

	void RefreshChangedFolderSizes() {
		// Measurements must never race with the sorter or another navigation.
		// Keep the changed paths until that work has completed.
		folderSizeTimer.Stop();
		if (folderSizeWatcher==null || !ShowsFolderSizes) return;
		// While a navigation is running or no list is bound, the dirty paths are kept and the
		// check is retried after another interval.
		if (navigationCancellation!=null || Files.ItemsSource==null) { folderSizeTimer.Start(); return; }
		bool everything=Interlocked.Exchange(ref folderSizeEverything,0)!=0;
		var paths=folderSizeDirty.Keys.ToArray();
		byte ignored;
		// Only the paths in the snapshot are removed, so paths added meanwhile wait for the next
		// refresh.
		foreach (var path in paths) folderSizeDirty.TryRemove(path,out ignored);
		if (!everything && paths.Length==0) return;
		// Network share rows are never remeasured.
		var rows=((IEnumerable)Files.ItemsSource).Cast<FileItem>().Where(r=>r.IsDirectory && !r.IsNetworkShare).ToArray();
		var due=new List<FileItem>();
		if (everything) {
			foreach (var row in rows) FolderSizes.InvalidateContaining(row.FullPath);
			due.AddRange(rows);
		} else {
			foreach (var path in paths) FolderSizes.InvalidateContaining(path);
			foreach (var row in rows) {
				var prefix=row.FullPath.TrimEnd('\\')+"\\";
				// A row is due when a changed path lies inside it or is the row itself. For row
				// "C:\Data" the prefix is "C:\Data\": "C:\Data\a\b.txt" matches, "C:\Database\x"
				// does not.
				if (paths.Any(p=>p.StartsWith(prefix,StringComparison.OrdinalIgnoreCase) || String.Equals(p.TrimEnd('\\'),prefix.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))) due.Add(row);
			}
		}
		if (due.Count==0) return;
		CancelFolderSizes();
		var visible=ApplyFolderSizeMode();
		var seen=new HashSet<FileItem>(visible);
		// Rows already in the visible list stay in its order. Due rows outside it are appended
		// once each, after the visible ones.
		foreach (var row in due) if (seen.Add(row)) visible.Add(row);
		MeasureInDisplayOrder(visible);
	}
	
	void ConfigureFolderWatch() {
		// Both the folder-listing watch and the folder-size watch follow the pane's load and
		// visibility.
		Loaded+=delegate { WatchVisibleFolder(); UpdateFolderSizeWatch(); };
		IsVisibleChanged+=delegate { WatchVisibleFolder(); UpdateFolderSizeWatch(); };
		Unloaded+=delegate { StopFolderWatch(); StopFolderSizeWatch(); };
		folderRefreshTimer.Tick+=delegate { RefreshChangedFolder(); };
	}
	
	void WatchVisibleFolder() {
		// While a navigation is running, the requested folder is watched, but its refresh timer
		// starts only once the navigation has finished.
		string path=navigationCancellation==null ? CurrentPath : RequestedPath;
		if (WatchFolder(path) && navigationCancellation==null) folderRefreshTimer.Start();
	}
}
}
