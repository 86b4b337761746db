/*
 * Fills a TextBlock with a metric summary, colouring each CPU, GPU and RAM label while keeping the
 * whole text as its accessible name.
 */
#region Imports
using System;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
#endregion
namespace ExplorateurPlus
{
public static class SystemMetricText
{
  static readonly Regex Labels = new Regex(@"\b(CPU|GPU|RAM)\b");
  public static void Set(TextBlock label, string summary)
  {
    L10n.KeepData(label);
    label.Inlines.Clear();
    AutomationProperties.SetName(label, summary ?? "");
    // The capture group keeps the labels in Split's output, so "CPU 12 %" gives "", "CPU" and " 12
    // %".
    foreach (var part in Labels.Split(summary ?? ""))
    {
      var run = new Run(part);
      if (part == "CPU" || part == "GPU" || part == "RAM") run.Foreground = new SolidColorBrush(CpuHistoryGraph.TargetColor(part));
      label.Inlines.Add(run);
    }
  }
}
}
