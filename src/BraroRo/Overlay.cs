/*
 * Draws two topmost, transparent windows over the game client. One is a button laid exactly over
 * the open-box button of a recognised box dialog. The other is a centred panel that lists rewards.
 * A 25 ms visibility timer follows the game window and finds the dialog through BoxDialogReader,
 * using a fast known-layout check first and then a throttled async scan that the known layout must
 * confirm. A 125 ms timer polls BoxService for per-box counts and eligibility. A click first
 * writes a request token to a journal file and only then calls BoxService, so an uncertain outcome
 * can be retried with the same token. The counters requestVersion, dialogGeneration and generation
 * let async work drop results that arrive after the state they were started under has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace BraroRo {
 sealed class Overlay {
  static readonly Brush Ink=Brush("#EFF4FC"),Muted=Brush("#A8B8CC"),Gold=Brush("#FFC774"),Line=Brush("#394B63");
  readonly Window buttonWindow,resultWindow;
  readonly Button open;
  readonly Border panel;
  readonly StackPanel resultBody;
  readonly GameWindow game;
  readonly string assets,journal;
  /// <summary>
  /// Write time of the items.json that was last loaded; RefreshItemCatalog reparses only when the
  /// file's time differs from this.
  /// </summary>
  DateTime itemsUpdatedAt=DateTime.MinValue;
  Dictionary<string,Item> items=new Dictionary<string,Item>();
  readonly DispatcherTimer timer,visibilityTimer;
  readonly BoxDialogReader dialogReader;
  /// <summary>
  /// Box dialog currently matched on screen, or null; the button can only be enabled while this is
  /// set.
  /// </summary>
  BoxDialog dialog;
  /// <summary>
  /// Earliest time the next slow scan may start; each scan pushes it 65 ms past its own end.
  /// </summary>
  DateTime scanAfter=DateTime.MinValue;
  Rect dialogBounds=Rect.Empty;
  bool recognizing;
  /// <summary>
  /// Bumped whenever the active box id changes, so a scan started under an older value cannot
  /// install its result.
  /// </summary>
  int dialogGeneration;
  /// <summary>
  /// busy covers an Open call, polling covers a status request in flight, and sessionChecked
  /// becomes true once a status reply settles the session. After that, polling pauses while no
  /// dialog is shown.
  /// </summary>
  bool busy,polling,sessionChecked;
  /// <summary>
  /// Incremented by Open so that a status poll started before the open cannot overwrite counts or
  /// status afterwards.
  /// </summary>
  int requestVersion;
  bool eligible;
  /// <summary>
  /// Remaining boxes per box id, keyed by the id as a string, as reported by the last status reply.
  /// </summary>
  Dictionary<string,int> counts;
  bool statusReady;
  string statusError;
  DateTime nextStatus=DateTime.MinValue;
  bool resultVisible;
  /// <summary>
  /// boxes is the remaining count for the active dialog's box; generation is the last
  /// game.Generation seen.
  /// </summary>
  int boxes,generation;
  /// <summary>
  /// Token and box id of an open request whose outcome is not yet settled, mirrored in the journal
  /// file.
  /// </summary>
  string pending;int pendingItem;
  readonly Application app;
  public Overlay(Application app,string root,string directory,string account,int bootstrapPID){this.app=app;
    assets=Path.Combine(directory,"demoveri");
    string privateDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BraroRo","Box10");
    Directory.CreateDirectory(privateDirectory);
    // The journal is named per service host, port and account, so a token is never reused against
    // a different endpoint or account.
    string journalName=BoxService.Endpoint.Host+"-"+BoxService.Endpoint.Port+"-"+account;
    journal=Path.Combine(privateDirectory,journalName+".txt");
    RefreshItemCatalog();
    BoxDefinition[] definitions=new JavaScriptSerializer().Deserialize<BoxDefinition[]>(File.ReadAllText(Path.Combine(assets,"boxes.json")));
    dialogReader=new BoxDialogReader(BoxDefinition.WithClientNames(definitions,root));
    // The journal holds either "id:token" or a bare token. A bare token is attributed to box
    // 17012; for example "17012:<32 hex digits>" restores pendingItem 17012 with that token.
    if(File.Exists(journal)){
      var recorded=File.ReadAllText(journal).Trim().Split(':');
      Guid recordedToken;
      if(recorded.Length==1&&Guid.TryParseExact(recorded[0],"N",out recordedToken)){
        pending=recordedToken.ToString("N");
        pendingItem=17012;
      }else if(recorded.Length==2&&int.TryParse(recorded[0],out pendingItem)&&Guid.TryParseExact(recorded[1],"N",out recordedToken)){
        pending=recordedToken.ToString("N");
      }
    }
    // Only a token that parses as a 32-digit "N" Guid is restored; any other content leaves
    // pending null.
    game=new GameWindow(root,bootstrapPID);
    buttonWindow=Layer("BraroRo · 10’lu Aç");
    resultWindow=Layer("BraroRo · Açılış Ödülleri");
    resultWindow.SizeToContent=SizeToContent.Height;
    open=Action("10'LU AÇ",true,new Thickness(8,0,8,0));
    open.Click+=async(_,__)=>{await Open();};
    open.FontSize=13;
    open.UseLayoutRounding=true;
    buttonWindow.SizeToContent=SizeToContent.Manual;
    buttonWindow.Content=open;
    resultBody=new StackPanel();
    var scroll=new ScrollViewer{Content=resultBody,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    panel=Frame(scroll,"#FD141D2A",18);resultWindow.Content=panel;
    // Closing the button window ends the whole application.
    buttonWindow.Closed+=(_,__)=>app.Shutdown();

    visibilityTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(25)};
    visibilityTimer.Tick+=UpdateWindows;
    // Priming, forcing the button window's handle and starting the visibility timer wait for
    // application startup. A priming failure is ignored and the reader is used unprimed.
    app.Startup+=(_,__)=>{
      try{dialogReader.Prime(Path.Combine(assets,"kutu-dialog-referans.png"));}
      catch(Exception){}
      new WindowInteropHelper(buttonWindow).EnsureHandle();
      visibilityTimer.Start();
    };

    // Status polling starts at once, before any dialog is found, so eligibility is known by the
    // time a dialog appears.
    timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(125)};
    timer.Tick+=Tick;timer.Start();
    UpdateButton("Kutu servisine bağlanıyor…");
  }
  /// <summary>
  /// Frozen so that the static brushes can be shared freely between elements.
  /// </summary>
  static Brush Brush(string hex){var brush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));brush.Freeze();return brush;}
  /// <summary>
  /// The window handle exists only from SourceInitialized onwards, so GameWindow.SoftWindow is
  /// applied there.
  /// </summary>
  static Window Layer(string title){var window=new Window{Title=title,WindowStyle=WindowStyle.None,AllowsTransparency=true,ResizeMode=ResizeMode.NoResize,Topmost=true,ShowInTaskbar=false,ShowActivated=false,Background=Brushes.Transparent,SizeToContent=SizeToContent.WidthAndHeight,FontFamily=new FontFamily("Segoe UI")};window.SourceInitialized+=(_,__)=>GameWindow.SoftWindow(window);return window;}
  static Border Frame(UIElement child,string color,int padding){return new Border{Child=child,Padding=new Thickness(padding),Background=Brush(color),CornerRadius=new CornerRadius(10),BorderBrush=Line,BorderThickness=new Thickness(1)};}
  static TextBlock Label(string text,double size,Brush color){return new TextBlock{Text=text,FontSize=size,Foreground=color,TextWrapping=TextWrapping.Wrap};}
  /// <summary>
  /// Replaces the default button chrome with a single Border named "Surface" so that the hover and
  /// disabled triggers can target it. The padding is copied into the Border when the button is
  /// created, so changing button.Padding later has no effect.
  /// </summary>
  internal static Button Action(string text,bool emphasized,Thickness? padding=null){
    var button=new Button{Content=text,FontSize=15,FontWeight=FontWeights.Bold,Padding=padding??new Thickness(18,8,18,8),Cursor=Cursors.Hand};
    var surface=new FrameworkElementFactory(typeof(Border));
    surface.Name="Surface";
    surface.SetValue(Border.BackgroundProperty,emphasized?Gold:Brush("#2B3E56"));
    surface.SetValue(Border.CornerRadiusProperty,new CornerRadius(6));
    surface.SetValue(Border.PaddingProperty,button.Padding);

    var content=new FrameworkElementFactory(typeof(ContentPresenter));
    content.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Center);
    content.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
    // With an explicit padding, the content is nudged up 2 px inside the surface.
    if(padding!=null)content.SetValue(UIElement.RenderTransformProperty,new TranslateTransform(0,-2));
    surface.AppendChild(content);

    var template=new ControlTemplate(typeof(Button)){VisualTree=surface};
    var hover=new Trigger{Property=UIElement.IsMouseOverProperty,Value=true};
    hover.Setters.Add(new Setter(Border.BackgroundProperty,emphasized?Brush("#FFDB9B"):Brush("#3B5571"),"Surface"));
    template.Triggers.Add(hover);
    var disabled=new Trigger{Property=UIElement.IsEnabledProperty,Value=false};
    disabled.Setters.Add(new Setter(UIElement.OpacityProperty,0.54,"Surface"));
    template.Triggers.Add(disabled);
    button.Template=template;
    button.Foreground=emphasized?Brush("#211707"):Ink;
    return button;
  }
  /// <summary>
  /// The bounds are in device pixels and are converted to DIPs with the window's M11 transform. For
  /// example, 1920x1080 at 150% gives a scale of 0.667, so the width is 1280, the window width is
  /// min(1090, 1250) = 1090, and the left edge is X*0.667 + 95.
  /// </summary>
  static void PlaceResult(Window win,Rect bounds){
    double scale=1;
    var source=PresentationSource.FromVisual(win);
    if(source!=null)scale=source.CompositionTarget.TransformFromDevice.M11;
    double width=bounds.Width*scale,height=bounds.Height*scale;
    win.Width=Math.Min(1090,width-30);
    win.MaxHeight=height-26;
    // Before the first layout pass ActualHeight is 0, so the centring assumes a height of 280.
    double actualHeight=win.ActualHeight>0?win.ActualHeight:280;
    win.Left=bounds.X*scale+(width-win.Width)/2;
    win.Top=bounds.Y*scale+Math.Max(12,(height-actualHeight)/2);
    if(!win.IsVisible)win.Show();
    GameWindow.KeepAbove(win);
  }
  /// <summary>
  /// dialog.Button is in the coordinates of the bounds in which the dialog was recognised. It is
  /// shifted by how far the game window has moved since then; a dialog found at X=100 with the
  /// window now at X=140 moves the button 40 px. Callers must have set dialog first.
  /// </summary>
  void PlaceButton(Rect bounds){
    var helper=new WindowInteropHelper(buttonWindow);
    var source=HwndSource.FromHwnd(helper.EnsureHandle());
    double scale=source==null?1:source.CompositionTarget.TransformFromDevice.M11;
    Rect button=dialog.Button;
    button.Offset(bounds.X-dialogBounds.X,bounds.Y-dialogBounds.Y);
    buttonWindow.Left=button.Left*scale;
    buttonWindow.Top=button.Top*scale;
    buttonWindow.Width=button.Width*scale;
    buttonWindow.Height=button.Height*scale;
    if(!buttonWindow.IsVisible){
      buttonWindow.Show();
      GameWindow.KeepAbove(buttonWindow);
    }
  }
  async void UpdateWindows(object sender,EventArgs args){
    if(game.HasExited()){app.Shutdown();return;}
    Rect bounds;
    if(!game.Bounds(out bounds)){buttonWindow.Hide();resultWindow.Hide();SetDialog(null);return;}
    // A new game generation drops the matched dialog and forces an immediate status poll.
    if(generation!=game.Generation){generation=game.Generation;SetDialog(null);nextStatus=DateTime.MinValue;}
    if(resultVisible){
      buttonWindow.Hide();PlaceResult(resultWindow,bounds);return;
    }
    resultWindow.Hide();
    // While an open is running, detection is skipped, so the button stays where it was.
    if(busy)return;
    BoxDialog found=null;bool warmup=false;
    // Synchronous known-layout check; an exception counts as no match, and warmup reports whether
    // a scan is still needed.
    try{found=dialogReader.FindKnown(bounds,out warmup);}catch(Exception){}
    if(found!=null){SetDialog(found,bounds);PlaceButton(bounds);return;}
    if(dialog!=null)SetDialog(null);
    // Only one slow scan may run at a time, and each must wait until scanAfter.
    if(recognizing||DateTime.UtcNow<scanAfter)return;
    // When the reference layout applies to these bounds and no warmup is needed, the known check
    // was conclusive and no scan follows.
    if(dialogReader.HasReferenceLayout(bounds)&&!warmup)return;
    recognizing=true;int identity=dialogGeneration;
    try{
      var candidate=await dialogReader.Find(bounds,warmup);
      Rect current;
      // The scan is discarded if the dialog changed, the window moved or resized, or the result
      // panel opened while it ran.
      if(identity==dialogGeneration&&candidate!=null&&game.Bounds(out current)&&current==bounds&&!resultVisible){
        // Accept the scanned dialog only when the known layout confirms the same box.
        var verify=dialogReader.FindKnown(current);
        if(verify!=null&&verify.Box.id==candidate.Box.id){SetDialog(verify,current);PlaceButton(current);}
      }
    }catch(Exception){
      if(identity==dialogGeneration)SetDialog(null);
    }finally{recognizing=false;scanAfter=DateTime.UtcNow.AddMilliseconds(65);}
  }
  /// <summary>
  /// Box ids are compared with 0 standing for no dialog. A move or resize keeps the generation and
  /// the status; only a change of box id triggers a new status.
  /// </summary>
  void SetDialog(BoxDialog found,Rect bounds=default(Rect)){
    int before=dialog==null?0:dialog.Box.id,after=found==null?0:found.Box.id;
    if(found!=null&&dialog!=null&&before==after&&dialogBounds.Size==bounds.Size){
      // Same box at the same size: keep its button and move it with the dialog.
      Rect button=dialog.Button;button.Offset(bounds.X-dialogBounds.X,bounds.Y-dialogBounds.Y);found=found.WithButton(button);
    }
    dialog=found;dialogBounds=found==null?Rect.Empty:bounds;
    if(found==null)buttonWindow.Hide();
    // Also returns when both the old and the new dialog are null.
    if(before==after)return;
    dialogGeneration++;
    // A new active dialog needs a new status immediately.
    if(found!=null)nextStatus=DateTime.MinValue;
    ApplyStatus();
  }
  void ApplyStatus(){
    // boxes is 0 when there is no dialog, no counts yet, or no entry for the box; for example,
    // counts {"17012":3} with dialog 17012 gives 3.
    int active=dialog==null||counts==null||!counts.TryGetValue(dialog.Box.id.ToString(),out active)?0:active;
    boxes=active;
    eligible=statusReady;
    UpdateButton(eligible?CountText():Message(statusError));
  }
  async void Tick(object sender,EventArgs args){
    var now=DateTime.UtcNow;
    // A poll is skipped while busy, while another poll is running, before nextStatus, and when no
    // dialog is shown after the session has already been checked.
    if(!((dialog==null&&sessionChecked)||busy||polling||now<nextStatus)){
      polling=true;int version=requestVersion;
      try{
        // Box 0 with a null token asks only for status and opens nothing.
        var status=await Task.Run(()=>BoxService.Request(0,null));
        if(version==requestVersion){
          counts=status.counts;
          statusReady=status.eligible;statusError=status.error;
          sessionChecked|=status.eligible||status.error=="not-ready"||status.error=="unauthorized";
          ApplyStatus();
        }
      }catch(Exception){
        if(version==requestVersion){statusReady=false;statusError="backend-unavailable";ApplyStatus();}
      }finally{polling=false;if(version==requestVersion)nextStatus=DateTime.UtcNow.AddMilliseconds(dialog==null?15000:1500);}
    }
  }
  void UpdateButton(string text){
    // owner means the pending token belongs to the box now shown, so clicking reclaims that result
    // instead of opening new boxes.
    bool owner=pending!=null&&dialog!=null&&pendingItem==dialog.Box.id;
    // With 1 to 9 boxes and nothing pending, the label shows the exact count, for example "3 KUTU
    // AÇ"; otherwise it reads "10'LU AÇ".
    open.Content=boxes>0&&boxes<10&&pending==null?boxes+" KUTU AÇ":"10'LU AÇ";
    AutomationProperties.SetName(open,(string)open.Content);
    open.IsEnabled=!busy&&dialog!=null&&eligible&&(owner||(pending==null&&boxes>0));
    open.ToolTip=owner?"Önceki açılışın sonucunu al":pending!=null?"Önce önceki kutunun sonucunu alın.":text;
    ToolTipService.SetShowOnDisabled(open,true);
  }
  string CountText(){return boxes<=0?"Kutu kalmadı":boxes+" kutu";}
  /// <summary>
  /// Maps service error codes to Turkish button tooltips; null means no status has arrived yet.
  /// </summary>
  static string Message(string error){
    switch(error){case null:return "Kutu servisine bağlanıyor…";case "unauthorized":return "Kutu oturumu kapandı. Oyunu launcher’dan yeniden aç.";case "busy":return "Biraz sonra yeniden dene";case "offline":return "Oyun oturumu bekleniyor";case "backend-unavailable":return "Kutu servisine ulaşılamadı";case "not-ready":return "Lobiye dön veya kutu penceresini kapat";case "box-not-found":return "Kutu kalmadı";case "gift-mailbox-full":return "Hediye Kutusu dolu";case "unknown-outcome":return "Sonuç bekleniyor · Sonucu al";default:return "Açılış tamamlanamadı";}}
  async Task Open(){
    if(busy||resultVisible||!open.IsEnabled||dialog==null)return;
    Rect bounds;
    if(!game.Bounds(out bounds))return;
    int item=dialog.Box.id;
    // Invalidates any status poll already in flight so that it cannot overwrite the reply handled
    // below.
    requestVersion++;
    busy=true;open.IsEnabled=false;
    try{
      // Confirm the dialog is still the same box at the same place.
      var current=dialogReader.FindKnown(bounds);
      Rect currentBounds;
      if(current==null||current.Box.id!=item||!game.Bounds(out currentBounds)||currentBounds!=bounds){
        SetDialog(null);return;
      }
      // A pending token is reused rather than replaced. The button is enabled with a token only
      // when it belongs to this box, so the token is for item.
      if(pending==null){
        string created=Guid.NewGuid().ToString("N");
        // Persist the box and the request token before the request is sent.
        File.WriteAllText(journal+".tmp",item+":"+created);
        File.Move(journal+".tmp",journal);
        pending=created;
        pendingItem=item;
      }
      string token=pending;
      BoxReply reply=await Task.Run(()=>BoxService.Request(item,token));
      // Never treat a timeout as a definite empty response. The token may
      // already have completed, and retrying with another token can open a
      // second box. Keep it for the next attempt.
      if(reply.error=="unknown-outcome"||reply.error=="backend-unavailable"||reply.error=="offline"||reply.error=="not-ready"||reply.error=="busy"||reply.error=="unauthorized"){UpdateButton(Message(reply.error));return;}
      if(reply.error!=null){
        // These are definite no-claim outcomes; drop the journal.
        File.Delete(journal);pending=null;
        eligible=reply.eligible;
        // A negative box count in the reply leaves counts untouched, and boxes is clamped to 0.
        if(counts!=null&&reply.boxes>=0)counts[item.ToString()]=reply.boxes;
        boxes=Math.Max(0,reply.boxes);
        UpdateButton(Message(reply.error));return;
      }
      // A reply needs 1 to 10 results, each successful with a positive item and day count.
      // Anything else throws into the catch, which keeps the token so the result can be claimed
      // again.
      if(reply.result==null||reply.result.Length<1||reply.result.Length>10||reply.result.Any(r=>!r.Success||r.RewardItem<1||r.Days<1))throw new IOException("Eksik ödül sonucu.");
      eligible=reply.eligible;
      boxes=reply.boxes;
      if(counts!=null)counts[item.ToString()]=boxes;
      // Rendering happens before the journal is deleted, so a rendering failure still leaves the
      // token on disk.
      Render(reply.result);
      File.Delete(journal);pending=null;
      resultVisible=true;UpdateButton(CountText());
    }catch(Exception){
      // Without a journaled token the journal write failed; otherwise keep the
      // token so the result can be claimed later.
      UpdateButton(pending==null?"İşlem kaydı yazılamadı":"Sonuç bekleniyor · Sonucu al");
    }finally{busy=false;open.IsEnabled=!resultVisible&&dialog!=null&&eligible&&(pending==null?boxes>0:pendingItem==dialog.Box.id);nextStatus=DateTime.MinValue;}
  }
  /// <summary>
  /// Reloads items.json only when its write time changes. A failed read or parse, or a null
  /// catalog, keeps the previous catalog.
  /// </summary>
  void RefreshItemCatalog(){
    string path=Path.Combine(assets,"items.json");
    try{
      DateTime updated=File.GetLastWriteTimeUtc(path);
      if(updated==itemsUpdatedAt)return;
      var catalog=new JavaScriptSerializer().Deserialize<Dictionary<string,Item>>(File.ReadAllText(path));
      if(catalog==null)return;
      items=catalog;itemsUpdatedAt=updated;
    }catch(IOException){}
    catch(UnauthorizedAccessException){}
    catch(ArgumentException){}
    catch(InvalidOperationException){}
  }
  /// <summary>
  /// Unknown ids are shown as "Eşya " followed by the id.
  /// </summary>
  Item Display(int item){Item entry;return items.TryGetValue(item.ToString(),out entry)?entry:new Item{name="Eşya "+item};}
  /// <summary>
  /// Returns null when icons.zip is missing or unreadable; the caller disposes the archive.
  /// </summary>
  ZipArchive OpenIconArchive(){try{var path=Path.Combine(assets,"icons.zip");return File.Exists(path)?ZipFile.OpenRead(path):null;}catch(IOException){return null;}catch(InvalidDataException){return null;}}
  static BitmapImage ReadIcon(Stream stream){
    var image=new BitmapImage();
    // OnLoad decodes the whole stream before EndInit returns, so the stream can be disposed right
    // after; freezing makes the image shareable.
    image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();
    image.Freeze();return image;
  }
  BitmapImage FindIcon(int id,ZipArchive icons){
    string name=id+".png";
    try{
      var entry=icons==null?null:icons.GetEntry(name);
      // The entry stream is copied into a seekable MemoryStream before decoding.
      if(entry!=null)using(var stream=entry.Open())using(var copy=new MemoryStream()){stream.CopyTo(copy);copy.Position=0;return ReadIcon(copy);}
      // Fall back to an unpacked icon folder.
      var path=Path.Combine(assets,"icons",name);
      if(File.Exists(path))using(var stream=File.OpenRead(path))return ReadIcon(stream);
    }catch(IOException){}catch(InvalidDataException){}catch(FormatException){}catch(NotSupportedException){}
    return null;
  }
  /// <summary>
  /// Builds one reward tile. The number is labelled "adet" for counted items and "gün" otherwise,
  /// and bonus tiles use purple colours.
  /// </summary>
  UIElement Card(int id,int days,bool bonus,ZipArchive icons){
    var item=Display(id);
    // Icon above name and count.
    var card=new StackPanel();
    var iconHost=new Grid{Height=47,Margin=new Thickness(0,0,0,7)};
    var image=FindIcon(id,icons);
    if(image!=null)iconHost.Children.Add(new Image{Source=image,Stretch=Stretch.Uniform,MaxWidth=130,MaxHeight=45});
    else{var placeholder=Label("#"+id,12,Muted);placeholder.HorizontalAlignment=HorizontalAlignment.Center;placeholder.VerticalAlignment=VerticalAlignment.Center;iconHost.Children.Add(placeholder);}
    card.Children.Add(iconHost);
    var name=Label(item.name,14,Ink);name.MinHeight=38;name.ToolTip=item.name;card.Children.Add(name);
    card.Children.Add(Label(days+(item.counted?" adet":" gün"),13,bonus?Brush("#D3BDFF"):Gold));
    var tile=Frame(card,bonus?"#302644":"#202D3E",8);tile.Margin=new Thickness(0,0,7,7);
    if(bonus)tile.BorderBrush=Brush("#997DD3");
    return tile;
  }
  /// <summary>
  /// The icon archive is opened once per render and disposed after every card has been built.
  /// </summary>
  void Render(Reward[] rewards){using(var icons=OpenIconArchive())Render(rewards,icons);}
  void Render(Reward[] rewards,ZipArchive icons){
    RefreshItemCatalog();resultBody.Children.Clear();
    var title=Label("Açılış ödülleri",25,Ink);title.FontWeight=FontWeights.SemiBold;resultBody.Children.Add(title);
    var subtitle=Label(rewards.Length+" ödül Hediye Kutusu’na eklendi.",14,Muted);subtitle.Margin=new Thickness(0,4,0,13);resultBody.Children.Add(subtitle);
    var layout=new Grid();
    layout.ColumnDefinitions.Add(new ColumnDefinition());
    // Only rewards with both a positive bonus item and positive bonus days get a side card.
    Reward[] bonuses=rewards.Where(r=>r.BonusItem>0&&r.BonusDays>0).ToArray();
    // The bonus column takes 0.23 of the width for each 1 of the main column.
    if(bonuses.Length>0)layout.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(.23,GridUnitType.Star)});
    // At most 5 columns: 10 rewards form 5x2, and 3 rewards form a single row of 3.
    var normal=new UniformGrid{Columns=Math.Min(5,rewards.Length)};
    foreach(var reward in rewards)normal.Children.Add(Card(reward.RewardItem,reward.Days,false,icons));
    layout.Children.Add(normal);
    if(bonuses.Length>0){
      var side=new StackPanel{Margin=new Thickness(5,0,0,0)};
      var sideTitle=Label("Dolunay bonusu",15,Brush("#DDCAFF"));sideTitle.FontWeight=FontWeights.SemiBold;sideTitle.Margin=new Thickness(0,0,0,7);side.Children.Add(sideTitle);
      foreach(var reward in bonuses)side.Children.Add(Card(reward.BonusItem,reward.BonusDays,true,icons));
      Grid.SetColumn(side,1);layout.Children.Add(side);
    }
    resultBody.Children.Add(layout);
    var done=Action("Tamam",true);done.HorizontalAlignment=HorizontalAlignment.Right;done.Margin=new Thickness(0,7,0,0);
    // Dismissing the panel forces an immediate status poll so that the button reflects the new
    // count.
    done.Click+=(_,__)=>{resultVisible=false;resultWindow.Hide();nextStatus=DateTime.MinValue;};
    resultBody.Children.Add(done);
  }
 }
}
