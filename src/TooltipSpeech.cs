/*
 * Reads the visible text of an open tooltip aloud in the current interface language. Each Read
 * cancels the previous one through the shared token source, and playbacks are chained through the
 * static playback task, so a new one starts only after the earlier one has finished. Stop cancels
 * whichever read is in progress.
 */
using System;using System.Linq;using System.Threading;using System.Threading.Tasks;using System.Windows.Controls;using System.Windows.Threading;
namespace ExplorateurPlus{internal static class TooltipSpeech{static CancellationTokenSource current;static Task playback=Task.FromResult(0);
internal static void Stop(){if(current!=null)current.Cancel();}
/// <summary>
/// Yielding at background priority lets the tooltip finish its pending UI work before its text is
/// read; the checks that follow catch a newer read or a closed tooltip. The finally clears current
/// only if it still holds this call's source, so a newer read's source is kept.
/// </summary>
internal static async void Read(ToolTip tip){Stop();var cts=new CancellationTokenSource();current=cts;var token=cts.Token;try{await Dispatcher.Yield(DispatcherPriority.Background);if(token.IsCancellationRequested||!tip.IsOpen)return;var text=Text(tip.Content).Trim();if(text.Length==0)return;var language=L10n.Language;await playback;token.ThrowIfCancellationRequested();playback=PlayAsync(text,language,token);await playback;}catch(OperationCanceledException){}finally{if(current==cts)current=null;cts.Dispose();}}
/// <summary>
/// The voice is the first whose language equals the requested one or begins with it plus a hyphen,
/// so "fr" matches "fr-CA". All exceptions are swallowed, so awaiting the playback task never
/// throws.
/// </summary>
static async Task PlayAsync(string text,string language,CancellationToken token){try{await Task.Run(async()=>{var voice=PdfVoicePlayback.Voices().FirstOrDefault(candidate=>string.Equals(candidate.Language,language,StringComparison.OrdinalIgnoreCase)||candidate.Language.StartsWith(language+"-",StringComparison.OrdinalIgnoreCase));token.ThrowIfCancellationRequested();using(var reader=new PdfVoicePlayback(voice))await reader.SpeakAsync(text,(offset,length)=>{},token);},token);}catch(OperationCanceledException){}catch(Exception){}}
/// <summary>
/// Elements that are not visible yield an empty string; panels join the non-blank texts of their
/// children with newlines, decorators and content controls recurse into their single child, and
/// content of any other type gives an empty string unless it is itself a string.
/// </summary>
static string Text(object content){var element=content as System.Windows.UIElement;if(element!=null&&element.Visibility!=System.Windows.Visibility.Visible)return "";var text=content as TextBlock;if(text!=null)return text.Text;var panel=content as Panel;if(panel!=null)return string.Join(Environment.NewLine,panel.Children.Cast<System.Windows.UIElement>().Select(Text).Where(value=>!string.IsNullOrWhiteSpace(value)));var decorator=content as Decorator;if(decorator!=null)return Text(decorator.Child);var control=content as ContentControl;if(control!=null)return Text(control.Content);return content as string??"";}}}
