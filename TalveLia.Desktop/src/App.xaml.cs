/*
 * Creates the main window unless one is already set, and swallows only those unhandled UI-thread
 * exceptions whose text names the two theme rendering types, tracing them; any other exception
 * stays unhandled.
 */
using System.Diagnostics;
using System.Windows.Threading;
using TalveLia.Core;
namespace TalveLia.Desktop;
public partial class App:System.Windows.Application{
 protected override void OnStartup(System.Windows.StartupEventArgs e){
  base.OnStartup(e);
  DispatcherUnhandledException+=ThemeRenderingUnhandledException;
  if(MainWindow is null){var window=new MainWindow();MainWindow=window;window.Show();}}
 static void ThemeRenderingUnhandledException(object sender,
  DispatcherUnhandledExceptionEventArgs e){
  var text=e.Exception.ToString();
  if(!text.Contains("ThemeImageData",System.StringComparison.Ordinal)&&
   !text.Contains("NewYearDecorationOverlay",System.StringComparison.Ordinal))return;
  System.Diagnostics.Trace.WriteLine("TalveLia theme rendering failure: "+text);
  e.Handled=true;
 }
}
