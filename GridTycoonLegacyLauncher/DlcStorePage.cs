/*
 * A WPF control shows a paged DLC catalog with a details panel, and lets the user install owned
 * items or buy others by free claim, gold or two payment methods. SetSession must run first: it
 * resets the page, loads the per-user order file and replaces the cancellation source. Every
 * button runs through Run, which blocks repeat clicks and shows errors in the status line.
 * Purchase stores a fingerprint and key before posting an order. HandleOrder turns the server's
 * order status into saved state, and CheckOrder and OpenCheckout carry on a pending order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GridTycoonLegacy.Core;
namespace GridTycoonLegacyLauncher {
public sealed class DlcStorePage:UserControl{
 readonly DlcClient _client=new DlcClient(); readonly ListBox _list=new ListBox(); readonly StackPanel _details=new StackPanel();
 readonly TextBlock _status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(8)}; readonly StackPanel _tools=new StackPanel{Orientation=Orientation.Horizontal};
 /// <summary>
 /// _order, _key and _fingerprint persist in the per-user state file; _checkout lives only in
 /// memory and is filled by HandleOrder.
 /// </summary>
 UserSession _session; Func<string> _guard; bool _owned=false; int _page=1,_totalPages=1; string _order="",_checkout="",_key="",_fingerprint="";
 /// <summary>
 /// Replaced on each SetSession; Run compares its captured instance to tell whether a finishing
 /// action is stale.
 /// </summary>
 CancellationTokenSource _operation=new CancellationTokenSource();
 public bool IsBusy { get; private set; }
 public DlcStorePage(){
  var grid=new Grid{Margin=new Thickness(16)}; grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); grid.RowDefinitions.Add(new RowDefinition()); grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  AddButton(_tools,"全部 DLC",async()=>{_owned=false;_page=1;await Refresh();}); AddButton(_tools,"我的 DLC",async()=>{_owned=true;_page=1;await Refresh();});
  AddButton(_tools,"刷新",Refresh); AddButton(_tools,"上一页",async()=>{if(_page>1){_page--;await Refresh();}}); AddButton(_tools,"下一页",async()=>{if(_page<_totalPages){_page++;await Refresh();}});
  AddButton(_tools,"查询订单",CheckOrder); AddButton(_tools,"收银台",()=>{OpenCheckout();return Task.FromResult(0);}); grid.Children.Add(_tools);
  var body=new Grid(); body.ColumnDefinitions.Add(new ColumnDefinition()); body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(360)});
  _list.SelectionChanged += (s,e)=>ShowDetails(); body.Children.Add(_list); var scroller=new ScrollViewer{Content=_details,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(18,0,0,0)}; Grid.SetColumn(scroller,1); body.Children.Add(scroller);
  Grid.SetRow(body,1); grid.Children.Add(body); Grid.SetRow(_status,2); grid.Children.Add(_status); Content=grid; _status.Text="DLC 商城 · 官方扩展内容 · 登录后点击刷新";
 }
 /// <summary>
 /// Clicks arriving while IsBusy are dropped, and every action goes through Run for busy state and
 /// error display, including the buttons added to _details.
 /// </summary>
 void AddButton(Panel panel,string title,Func<Task> action){var button=new Button{Content=title,Margin=new Thickness(0,0,8,8),MinHeight=34,Padding=new Thickness(12,6,12,6)};button.Click+=async(s,e)=>{if(!IsBusy)await Run(action);};panel.Children.Add(button);}
 void Text(string text,double size=13.0){_details.Children.Add(new TextBlock{Text=text,FontSize=size,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)});}
 public void SetSession(UserSession session,Func<string> guard){
  // Cancelling first makes in-flight requests of the old session throw; Run then sees a different
  // _operation and leaves the new session's UI alone.
  _operation.Cancel(); _operation=new CancellationTokenSource();
  // IsBusy is reset here because the cancelled Run skips its own reset.
  _session=session; _guard=guard; _order=_checkout=_key=_fingerprint=""; _list.ItemsSource=null; _details.Children.Clear(); IsBusy=false; _tools.IsEnabled=true;
  // Only the order number, key and fingerprint are restored, so a checkout link always needs a
  // CheckOrder first; a read or parse failure only sets the status message.
  if(session!=null&&File.Exists(StateFile())){try{var stored=Json.Object(Json.Deserialize(File.ReadAllText(StateFile())));_order=Json.String(stored,"order");_key=Json.String(stored,"key");_fingerprint=Json.String(stored,"fingerprint");}catch(Exception){_status.Text="本地订单记录不可读，请在官网核对订单";}}
 }
 /// <summary>
 /// Needs a non-null session; user id 42 gives "dlc-orders-42.json" under Paths.DataRoot.
 /// </summary>
 string StateFile()=>Path.Combine(Paths.DataRoot,"dlc-orders-"+_session.UserId+".json");
 void SaveState(){Directory.CreateDirectory(Paths.DataRoot);File.WriteAllText(StateFile(),Json.Serialize(new Dictionary<string,object>{{"order",_order},{"key",_key},{"fingerprint",_fingerprint}}));}
 async Task Run(Func<Task> action){
  // The source is captured before awaiting so the catch and finally blocks can detect a session
  // switch.
  if(_session==null){_status.Text="请先登录";return;} var operation=_operation; IsBusy=true;_tools.IsEnabled=false;_details.IsEnabled=false;
  try{await action();}catch(OperationCanceledException){if(operation==_operation)_status.Text="操作取消或超时；购买超时请查询订单后重试";}
  catch(Exception ex){if(operation==_operation)_status.Text=ex.Message;}
  finally{if(operation==_operation){IsBusy=false;_tools.IsEnabled=true;_details.IsEnabled=true;}}
 }
 async Task Refresh(){
  // The token is taken before the await, so a SetSession during the request cancels it.
  var cancel=_operation.Token;_status.Text="正在读取 DLC 目录…";
  var data=await _client.Request(_session,"dlc?page="+_page+"&owned="+(_owned?"1":"0"),null,null,cancel);
  // Stops a response from a replaced session being written into the list.
  cancel.ThrowIfCancellationRequested();
  // Clamped to at least 1, so a reported 0 still shows "1 / 1" and keeps next-page disabled.
  _totalPages=Math.Max(1,Json.Int(data,"totalPages"));_list.ItemsSource=Json.Array(Json.Value(data,"items")).Select(x=>new Item{Data=Json.Object(x)}).ToList();
  _status.Text="DLC 商城 · 第 "+_page+" / "+_totalPages+" 页；暂无内容时请等待官方发布";
 }
 /// <summary>
 /// Rebuilds the panel from scratch; only absolute https cover URIs become images, and others are
 /// skipped.
 /// </summary>
 void ShowDetails(){_details.Children.Clear();if(!(_list.SelectedItem is Item item))return;var data=item.Data;Text(Json.String(data,"title"),22);foreach(var cover in Json.Array(Json.Value(data,"covers"))){Uri uri;if(Uri.TryCreate(Convert.ToString(cover),UriKind.Absolute,out uri)&&uri.Scheme=="https")_details.Children.Add(new Image{Source=new BitmapImage(uri),Height=160,Stretch=Stretch.Uniform,Margin=new Thickness(0,0,0,10)});}
  Text(Json.String(data,"description"),13);Text("完整游戏授权与联网验证是使用 DLC 的前提。授权属于当前账号；安装前请关闭游戏。",13);
  // The guard is checked before the download request, after it, and through the callback Download
  // invokes on the UI thread; any non-empty message aborts by throwing into Run. The session is
  // captured so the download keeps the one it started with.
  if(Json.Bool(data,"owned"))AddButton(_details,"下载安装 / 更新 DLC",async()=>{var guardError=_guard==null?"安装服务未就绪":_guard();if(!string.IsNullOrEmpty(guardError))throw new InvalidOperationException(guardError);var cancel=_operation.Token;var session=_session;var info=await _client.Request(session,"dlc/"+Json.Int(data,"id")+"/download",new Dictionary<string,object>(),null,cancel);cancel.ThrowIfCancellationRequested();guardError=_guard();if(!string.IsNullOrEmpty(guardError))throw new InvalidOperationException(guardError);var progress=new Progress<int>(p=>{if(!cancel.IsCancellationRequested)_status.Text="正在下载安装 DLC："+p+"%";});await _client.Download(session,info,p=>((IProgress<int>)progress).Report(p),cancel,()=>Dispatcher.Invoke(new Action(()=>{cancel.ThrowIfCancellationRequested();var error=_guard();if(!string.IsNullOrEmpty(error))throw new InvalidOperationException(error);})));cancel.ThrowIfCancellationRequested();_status.Text="DLC 安装完成，游戏加载时将验证当前账号授权";});
  else{long priceGold=Json.Long(data,"priceGold"),priceMinor=Json.Long(data,"priceMinor");if(priceGold==0&&priceMinor==0)AddButton(_details,"免费领取",()=>Purchase(data,"free",0));if(priceGold>0)AddButton(_details,priceGold.ToString()+" 金币购买",()=>Purchase(data,"gold",priceGold));if(priceMinor>0){AddButton(_details,"支付宝 ¥"+(priceMinor/100M).ToString("0.00"),()=>Purchase(data,"alipay",priceMinor));AddButton(_details,"微信支付 ¥"+(priceMinor/100M).ToString("0.00"),()=>Purchase(data,"wechat",priceMinor));}}
 }
 async Task Purchase(Dictionary<string,object> item,string method,long price){
  string priceText=method=="free"?"免费领取":(method=="gold"?price.ToString()+" 金币":"¥"+(price/100M).ToString("0.00"));
  if(MessageBox.Show(Json.String(item,"title")+"\n"+priceText+"\n确认购买到当前登录账号？","DLC 购买确认",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
  // Item 7 bought with 500 gold and hash "abc" gives "7|gold|500|abc".
  string fingerprint=Json.Int(item,"id")+"|"+method+"|"+price+"|"+Json.String(item,"manifestHash");
  // A new key is made only when the fingerprint changes or the key is empty, and it is saved
  // before the request. A retry after a timeout therefore resends the same key.
  if(_fingerprint!=fingerprint||string.IsNullOrEmpty(_key)){_key=Guid.NewGuid().ToString("N");_fingerprint=fingerprint;SaveState();}
  var cancel=_operation.Token;
  var order=await _client.Request(_session,"dlc/"+Json.Int(item,"id")+"/orders",new Dictionary<string,object>{{"method",method},{"expectedAmount",price},{"manifestHash",Json.String(item,"manifestHash")}},_key,cancel);
  cancel.ThrowIfCancellationRequested();
  await HandleOrder(order);
 }
 /// <summary>
 /// _order and _checkout are overwritten from the response before the status is examined.
 /// </summary>
 async Task HandleOrder(Dictionary<string,object> order){
  var status=Json.String(order,"status");_order=Json.String(order,"orderNo");_checkout=Json.String(order,"checkoutUrl");
  // Paid keeps the key and fingerprint; Refresh writes its own status first, which the final
  // message then replaces.
  if(status=="paid"||status=="owned"){_order=_checkout="";SaveState();await Refresh();_status.Text="DLC 授权已确认，可下载安装";}
  else if(status=="cancelled"||status=="refunded"){_order=_checkout=_key=_fingerprint="";SaveState();_status.Text="订单已关闭或退款";}
  else {SaveState();_status.Text="请打开收银台支付，完成后点击查询订单。请勿重复支付。";}
 }
 async Task CheckOrder(){
  if(string.IsNullOrEmpty(_order)){_status.Text="暂无待处理订单；购买请求超时可再次提交同一购买确认，服务器不会重复扣款";return;}
  var cancel=_operation.Token;
  // The order number is escaped because it comes from server data.
  var order=await _client.Request(_session,"dlc/orders/"+Uri.EscapeDataString(_order),null,null,cancel);
  cancel.ThrowIfCancellationRequested();
  await HandleOrder(order);
 }
 /// <summary>
 /// Accepts only an absolute https link on the fixed checkout host with no user info; anything else
 /// throws, and Run shows the message.
 /// </summary>
 void OpenCheckout(){Uri uri;Uri origin=new Uri("https://checkout.example");if(!Uri.TryCreate(_checkout,UriKind.Absolute,out uri)||uri.Scheme!="https"||uri.Host!=origin.Host||uri.UserInfo!="")throw new InvalidOperationException("请先查询订单获取收银台链接");Process.Start(new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true});}
 /// <summary>
 /// The list shows this text. An unowned item priced 500 gold and 1999 minor shows "500 金币 /
 /// ¥19.99" below the title, then the version.
 /// </summary>
 sealed class Item{public Dictionary<string,object> Data;public override string ToString()=>Json.String(Data,"title")+"\n"+(Json.Bool(Data,"owned")?"已拥有":(Json.Long(Data,"priceGold")==0&&Json.Long(Data,"priceMinor")==0?"免费":Json.Long(Data,"priceGold")+" 金币 / ¥"+(Json.Long(Data,"priceMinor")/100M).ToString("0.00")))+" · v"+Json.String(Data,"version");}
}}
