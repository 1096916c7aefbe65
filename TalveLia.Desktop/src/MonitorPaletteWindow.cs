using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using TalveLia.Core;
namespace TalveLia.Desktop;
public sealed class MonitorPaletteWindow:Window{
 readonly IReadOnlyList<SessionInfo> sessions; readonly TextBox search=new(); readonly ListBox list=new(); Point dragStart;
 public event Action<MonitorSessionId>? SessionChosen;
 /// <summary>
 /// Duplicate sessions with the same Cli and SessionId are removed, keeping the first.
 /// </summary>
 public MonitorPaletteWindow(IEnumerable<SessionInfo> sessions){this.sessions=sessions.DistinctBy(s=>(s.Cli,s.SessionId)).ToArray();Title="Палитра монитора";Width=620;Height=520;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=(Brush)FindResource("BgBrush");Foreground=(Brush)FindResource("TextBrush");
 var root=new DockPanel{Margin=new Thickness(14)};search.Margin=new Thickness(0,0,0,8);search.ToolTip="Поиск по названию, id, cli или cwd";search.TextChanged+=(_,_)=>Refresh();DockPanel.SetDock(search,Dock.Top);root.Children.Add(search);
 var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,8,0,0)};var close=new Button{Content="Закрыть",IsCancel=true,MinWidth=90};close.Click+=(_,_)=>Close();
 var assign=new Button{Content="Назначить",IsDefault=true,MinWidth=100,Margin=new Thickness(8,0,0,0)};assign.Click+=(_,_)=>Choose();buttons.Children.Add(close);buttons.Children.Add(assign);DockPanel.SetDock(buttons,Dock.Bottom);root.Children.Add(buttons);
 // Dragging starts only after the pointer passes the system drag threshold with a session
 // selected. The drop carries a MonitorSessionId under "monitor-session".
 list.Background=(Brush)FindResource("PanelBrush");list.MouseDoubleClick+=(_,_)=>Choose();list.PreviewMouseLeftButtonDown+=(_,e)=>dragStart=e.GetPosition(list);list.PreviewMouseMove+=(_,e)=>{if(e.LeftButton==MouseButtonState.Pressed&&list.SelectedItem is SessionInfo s){var p=e.GetPosition(list);if(Math.Abs(p.X-dragStart.X)>SystemParameters.MinimumHorizontalDragDistance||Math.Abs(p.Y-dragStart.Y)>SystemParameters.MinimumVerticalDragDistance)DragDrop.DoDragDrop(list,new DataObject("monitor-session",new MonitorSessionId(s.Cli,s.SessionId)),DragDropEffects.Copy);}};root.Children.Add(list);Content=root;Refresh();}
 /// <summary>
 /// Live sessions come first, then sessions sort by title.
 /// </summary>
 void Refresh(){var q=search.Text.Trim();list.Items.Clear();foreach(var s in sessions.Where(s=>s.Matches(q)).OrderByDescending(s=>s.Alive).ThenBy(s=>s.Title))list.Items.Add(s);list.DisplayMemberPath="Label";}
 /// <summary>
 /// Does nothing without a selection. Otherwise it raises SessionChosen once and closes.
 /// </summary>
 void Choose(){if(list.SelectedItem is not SessionInfo s)return;SessionChosen?.Invoke(new MonitorSessionId(s.Cli,s.SessionId));Close();}
}
