/*
 * Prepares and runs permanent or recycle-bin deletion of files and folders through the Windows
 * shell's SHFileOperation. Validate normalizes the paths, removes duplicates and rejects unsafe
 * targets. Confirm asks the user with a modal WPF dialog. The Execute and ExecuteAsync overloads
 * all end in the private Execute, which validates the list again before marshalling it for the
 * shell call. ExecuteAsync runs that call on its own STA thread and passes the result or exception
 * back through a task.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
namespace ExplorateurPlus {
  public static class FileDeletion {
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int SHFileOperation(ref Operation operation);
    public static string[] Validate(string[] input) { return Validate(input, false); }
    /// <summary>
    /// Paths are deduplicated case-insensitively after normalization. Every one must pass each
    /// check, or the whole call throws. When onlyFiles is false, the result also drops entries that
    /// sit inside another listed directory.
    /// </summary>
    internal static string[] Validate(string[] input, bool onlyFiles) {
      var paths=input.Select(CopyEngine.Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
      foreach(var p in paths){
        // Comparing a path with its own root catches inputs such as "C:\", which would otherwise
        // name a whole drive.
        if(string.Equals(p,Path.GetPathRoot(p),StringComparison.OrdinalIgnoreCase)) throw new IOException("La suppression d’un lecteur est interdite.");
        if(p.Length>=260||p.IndexOfAny(new[]{'*','?','\0'})>=0) throw new IOException("Chemin non pris en charge : "+p);
        // With onlyFiles, an existing directory still fails this check, because only File.Exists
        // can satisfy it.
        CopyEngine.CheckNoLinks(p); if(!File.Exists(p)&&(onlyFiles||!Directory.Exists(p))) throw new FileNotFoundException("Élément introuvable : "+p);
      }
      if (onlyFiles) return paths;
      // For example, "C:\A" and "C:\A\b.txt" reduce to "C:\A" when C:\A is a directory. TrimEnd
      // plus "\" keeps "C:\AB" from counting as a child of "C:\A".
      return paths.Where(p=>!paths.Any(parent=>parent!=p&&p.StartsWith(parent.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase)&&Directory.Exists(parent))).ToArray();
    }
    public static bool Confirm(Window owner,string[] paths) {
      var dialog=Ui.Dialog(owner,L10n.T("Supprimer définitivement"),670);var p=new StackPanel{Margin=new Thickness(24)};
      p.Children.Add(Ui.Text(string.Format(L10n.T("Supprimer définitivement {0} élément(s) ?"),paths.Length),20,"#192C43"));
      p.Children.Add(Ui.Text(L10n.T("Ces éléments et le contenu des dossiers seront supprimés sans passer par la corbeille. Cette opération est irréversible."),13,"#64748B"));
      p.Children.Add(new ScrollViewer{MaxHeight=240,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Content=Ui.Text(string.Join("\n",paths),12,"#192C43")});
      var buttons=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
      // Cancel is both the default and the cancel button, so Enter and Escape both decline. Only a
      // click on the validate button makes ShowDialog return true.
      var cancel=Ui.Button(L10n.Cancel,()=>dialog.DialogResult=false);cancel.IsCancel=true;cancel.IsDefault=true;var ok=Ui.Button(L10n.T("Valider"),()=>dialog.DialogResult=true);
      buttons.Children.Add(ok);buttons.Children.Add(cancel);p.Children.Add(buttons);dialog.Content=p;return dialog.ShowDialog()==true;
    }
    public static bool Execute(Window owner,string[] validatedPaths,bool permanent) {
      return Execute(owner,validatedPaths,permanent,false);
    }
    internal static bool Execute(Window owner,string[] validatedPaths,bool permanent,bool onlyFiles) {
      return Execute(new WindowInteropHelper(owner).Handle,validatedPaths,permanent,onlyFiles);
    }
    internal static Task<bool> ExecuteAsync(Window owner,string[] paths,bool permanent,bool onlyFiles=false) {
      return ExecuteAsync(new WindowInteropHelper(owner).Handle,paths,permanent,onlyFiles);
    }
    internal static Task<bool> ExecuteAsync(IntPtr owner,string[] paths,bool permanent,bool onlyFiles) {
      // RunContinuationsAsynchronously stops awaiting code from resuming on the short-lived
      // deletion thread.
      var completion=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      var thread=new Thread(()=>{try{completion.SetResult(Execute(owner,paths,permanent,onlyFiles));}catch(Exception e){completion.SetException(e);}});
      // The shell call runs on a background STA thread, so a process that is shutting down does
      // not wait for it.
      thread.IsBackground=true;thread.Name="Browser++ Windows file deletion";thread.SetApartmentState(ApartmentState.STA);thread.Start();
      return completion.Task;
    }
    private static bool Execute(IntPtr owner,string[] validatedPaths,bool permanent,bool onlyFiles) {
      // Validating again right before the shell call means the checks reflect the disk at that
      // moment, not at confirmation time. An empty list counts as success and no shell call is
      // made.
      var paths=Validate(validatedPaths,onlyFiles);if(paths.Length==0)return true;
      // The shell expects a list of strings, each ending in a null character, with one more null
      // after the last.
      IntPtr from=Marshal.StringToHGlobalUni(string.Join("\0",paths)+"\0\0");
      try {
        // Function 3 is the shell's delete operation. The non-permanent flag set contains the
        // permanent bit 0x0010 and adds the undo bit 0x0040, so items go to the recycle bin.
        // onlyFiles adds 0x1000.
        Operation op=new Operation{Owner=owner,Function=3,From=from,Flags=(ushort)(0x2000|(onlyFiles?0x1000:0)|(permanent?0x0010:0x4050))};
        // The shell sets Aborted when the user cancels from its own UI. That outcome returns false
        // rather than throwing.
        int error=SHFileOperation(ref op);if(op.Aborted)return false;
        if(error!=0)throw new IOException("Windows n’a pas pu supprimer tous les éléments (code "+error+").");
        return true;
      } finally{Marshal.FreeHGlobal(from);}
    }
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    private struct Operation {
      public IntPtr Owner; public uint Function; public IntPtr From; public IntPtr To; public ushort Flags;
      [MarshalAs(UnmanagedType.Bool)] public bool Aborted; public IntPtr Mappings;
      [MarshalAs(UnmanagedType.LPWStr)] public string Title;
    }
  }
}
