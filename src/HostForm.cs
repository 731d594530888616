/*
 * Runs a desktop window that drives a local service. It starts and stops the service and shows a
 * QR code and pairing URL built from the chosen LAN address, the port, a one-time code and the
 * certificate fingerprint. It also sets the voice hotkey, output device and language, and revokes
 * paired devices. Every button goes through Perform, which runs one action at a time and records
 * it in activeOperation so closing can wait for it. A 1.5-second timer polls the service status
 * and drops the pairing code once it expires or a poll fails.
 */
using System.Net.Http.Json;
using System.Text.Json;
using QRCoder;

sealed class HostForm:Form{
 readonly LocalService service=new();readonly Label status=new(){AutoSize=true,Text="服务准备中…"};readonly PictureBox qr=new(){Width=300,Height=300,SizeMode=PictureBoxSizeMode.Zoom,AccessibleName="手机配对二维码"};
 readonly ComboBox language=new(){Width=240,DropDownStyle=ComboBoxStyle.DropDownList};readonly ComboBox addresses=new(){Width=300,DropDownStyle=ComboBoxStyle.DropDownList};readonly ComboBox devices=new(){Width=440,DropDownStyle=ComboBoxStyle.DropDownList};readonly TextBox hotkey=new(){Width=440,Text="control+shift+d"};readonly TextBox pairingUrl=new(){Width=440,ReadOnly=true,Multiline=true,Height=64};readonly ListBox paired=new(){Width=440,Height=105};readonly System.Windows.Forms.Timer poll=new(){Interval=1500};
 /// <summary>
 /// busy marks a running Perform action, polling a running status tick, closing a close in
 /// progress, and closed that the final Close may pass. codeExpires holds Unix milliseconds.
 /// lifetime is cancelled on close, so any Start begun afterwards throws before touching the
 /// service.
 /// </summary>
 readonly string settingsPath=Path.Combine(Program.DataDirectory,"host-settings.json");string selectedDevice="";string?pairingCode;long codeExpires;bool busy,polling,closing,closed;readonly CancellationTokenSource lifetime=new();TaskCompletionSource? activeOperation;
 public HostForm(){Text="掌控 · Windows";Width=830;Height=840;MinimumSize=new Size(700,750);Icon=System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
  var layout=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(18)};Controls.Add(layout);
  // Index 0 maps to "auto", 1 to "zh" and 2 to "en", both when restoring the stored preference and
  // when saving a new one. The whole control tree is then retranslated from the source texts kept
  // in Tag.
  language.Items.AddRange(new object[]{"跟随系统 / System default","简体中文","English"});language.SelectedIndex=Localizer.Preference=="zh"?1:Localizer.Preference=="en"?2:0;language.SelectedIndexChanged+=(_,_)=>{Localizer.Select(language.SelectedIndex==1?"zh":language.SelectedIndex==2?"en":"auto");TranslateControls(this);};layout.Controls.Add(language);Help("手机与电脑连接同一局域网，在 App 中扫码或手动连接。首次连接请在防火墙提示中允许专用网络。");
  layout.Controls.Add(status);var panel=new FlowLayoutPanel{Width=730,Height=312};panel.Controls.Add(qr);var side=new FlowLayoutPanel{Width=405,Height=310,FlowDirection=FlowDirection.TopDown,WrapContents=false};
  // The fingerprint copy is gated on the pairing URL being non-empty, so it only works while a
  // pairing code is shown.
  side.Controls.Add(new Label{Text="电脑局域网地址",AutoSize=true});side.Controls.Add(addresses);side.Controls.Add(Button("重新生成配对二维码",()=>NewCode()));side.Controls.Add(new Label{Text="配对地址（仅供掌控手机 App 使用，不支持网页访问）",AutoSize=true});pairingUrl.Width=380;side.Controls.Add(pairingUrl);side.Controls.Add(Button("复制完整配对地址",()=>{if(!string.IsNullOrEmpty(pairingUrl.Text))Clipboard.SetText(pairingUrl.Text);return Task.CompletedTask;}));side.Controls.Add(Button("复制证书指纹",()=>{if(!string.IsNullOrEmpty(pairingUrl.Text))Clipboard.SetText(service.Fingerprint);return Task.CompletedTask;}));panel.Controls.Add(side);layout.Controls.Add(panel);
  addresses.SelectedIndexChanged+=(_,_)=>RenderCode();Help("语音快捷键（请与接收语音的应用设置一致）");layout.Controls.Add(hotkey);Help("语音输出设备（虚拟音频设备的播放端）");layout.Controls.Add(devices);Help("接收语音的应用需选择对应虚拟麦克风。未安装虚拟音频设备时仍可使用键鼠和文字；系统默认麦克风保持原设置。");
  // The toggle asks the service whether it runs. Stopping also clears the QR code so a stale code
  // cannot be scanned.
  var actions=new FlowLayoutPanel{Width=740,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MaximumSize=new Size(740,0)};actions.Controls.Add(Button("保存并重启服务",Apply));actions.Controls.Add(Button("刷新音频设备",LoadDevices));actions.Controls.Add(Button("停止 / 启动",async()=>{if(service.Running){await service.Stop();ClearCode();status.Text=Localizer.Translate("服务已停止");}else await Start();}));actions.Controls.Add(Button("打开日志",()=>{if(File.Exists(service.LogPath))System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(service.LogPath){UseShellExecute=true});return Task.CompletedTask;}));actions.Controls.Add(Button("停止共享画面",async()=>await service.Post("/api/screen/stop",new{})));layout.Controls.Add(actions);Help("已配对设备");layout.Controls.Add(paired);
  var deviceActions=new FlowLayoutPanel{Width=740,Height=44};deviceActions.Controls.Add(Button("刷新设备列表",RefreshPaired));deviceActions.Controls.Add(Button("撤销选中设备",async()=>{if(paired.SelectedItem is PairedDevice d){await service.Post("/api/pairing/revoke",new{id=d.Id});await RefreshPaired();}}));deviceActions.Controls.Add(Button("安装到此电脑",()=>{Installer.Install();return Task.CompletedTask;}));layout.Controls.Add(deviceActions);
  // The saved device is read before LoadDevices so it can be restored as the selection. If the
  // file lacks a "device" property, GetProperty throws, Perform reports the error and the service
  // is not started.
  TranslateControls(this);Shown+=async(_,_)=>await Perform(async()=>{if(File.Exists(settingsPath)){using var document=JsonDocument.Parse(File.ReadAllText(settingsPath));selectedDevice=document.RootElement.GetProperty("device").GetString()??"";}await LoadDevices();await Start();});
  // Ticks are skipped while a button action, another tick or a close is under way, so the status
  // text is not overwritten mid-operation. A code whose expiry time has passed is cleared here;
  // any failed request clears it too.
  poll.Tick+=async(_,_)=>{if(busy||polling||closing||!service.Running)return;polling=true;try{var s=await service.Get("/api/host/status");status.Text=Localizer.Translate("本地服务运行中")+" · "+Localizer.Translate("触控")+": "+s.GetProperty("control").GetString()+" · "+Localizer.Translate("语音")+": "+s.GetProperty("voice").GetString()+" · "+Localizer.Translate((s.TryGetProperty("screen",out var screen)&&screen.GetString()=="sharing")?"正在共享画面":"画面未共享");if(pairingCode!=null&&DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()>=codeExpires)ClearCode();}catch{status.Text=Localizer.Translate("连接中断，请保存并重启服务");ClearCode();}finally{polling=false;}};poll.Start();
  // Closing is deferred: the first close request is cancelled, the in-flight operation is awaited
  // and the service stopped, then Close runs again with closed set so it passes through; repeated
  // requests while closing are ignored.
  // The form is enabled again before that Close, since Mono's Windows Forms ignores it on a disabled form.
  FormClosing+=async(_,e)=>{if(closed)return;e.Cancel=true;if(closing)return;closing=true;lifetime.Cancel();poll.Stop();Enabled=false;if(activeOperation!=null)await activeOperation.Task;try{await service.Stop();}catch{}closed=true;Enabled=true;Close();};
  // The QR bitmap is owned by the form, so it is disposed here along with the timer and token
  // source.
  FormClosed+=(_,_)=>{lifetime.Dispose();poll.Dispose();qr.Image?.Dispose();};
  void Help(string text)=>layout.Controls.Add(new Label{Text=text,AutoSize=true,MaximumSize=new Size(730,0),Margin=new Padding(3,8,3,3)});
 }
 /// <summary>
 /// The untranslated source text is kept in Tag on first visit, so switching language again
 /// translates from the original rather than from an already translated string. The status label
 /// keeps no Tag: the code replaces its text, so it is translated from the text it shows.
 /// </summary>
 void TranslateControls(Control control){if(control is Label||control is Button||control is HostForm){var text=control.Tag as string??control.Text;if(control!=status)control.Tag=text;control.Text=Localizer.Translate(text);}foreach(Control child in control.Controls)TranslateControls(child);}
 /// <summary>
 /// The untranslated text goes in Tag so later language switches translate from it. Clicks run
 /// through Perform, so they are ignored while another action runs.
 /// </summary>
 Button Button(string text,Func<Task> action){var button=new Button{Text=Localizer.Translate(text),Tag=text,AutoSize=true,Height=34};button.Click+=async(_,_)=>await Perform(action);return button;}
 /// <summary>
 /// Clicks during a running action or a close are dropped, not queued.
 /// RunContinuationsAsynchronously keeps the FormClosing handler awaiting activeOperation from
 /// resuming inside this finally block. Errors raised while closing are not shown.
 /// </summary>
 async Task Perform(Func<Task> action){if(busy||closing)return;busy=true;var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);activeOperation=completion;try{await action();}catch(Exception e){if(!closing){status.Text=Localizer.Translate(e.Message);MessageBox.Show(this,Localizer.Translate(e.Message),Localizer.Translate("掌控"));}}finally{busy=false;activeOperation=null;completion.TrySetResult();}}
 /// <summary>
 /// The selection to restore is chosen as follows: index 0 means routing was explicitly off (""),
 /// otherwise the current item is kept, or the saved name on the first load when nothing is
 /// selected yet. For example, a saved name missing from the new list gives IndexOf -1, so "no
 /// routing" is selected and a warning is shown.
 /// </summary>
 async Task LoadDevices(){var selected=devices.SelectedIndex==0?"":devices.SelectedItem?.ToString()??selectedDevice;var devicesList=await service.Devices();devices.Items.Clear();devices.Items.Add(Localizer.Translate("不启用语音路由"));devices.Items.AddRange(devicesList);var index=Array.IndexOf(devicesList,selected);devices.SelectedIndex=index>=0?index+1:0;if(!string.IsNullOrEmpty(selected)&&index<0)status.Text=Localizer.Translate("原语音设备不可用，已关闭路由；请选择可用设备并保存");}
 /// <summary>
 /// The device is taken from the combo box before the service starts, with index 0 meaning none.
 /// The first address is preselected, which also renders the code through the SelectedIndexChanged
 /// handler once NewCode sets one.
 /// </summary>
 async Task Start(){lifetime.Token.ThrowIfCancellationRequested();ClearCode();status.Text=Localizer.Translate("正在启动…");selectedDevice=devices.SelectedIndex>0?devices.SelectedItem!.ToString()??"":"";await service.Start(selectedDevice,lifetime.Token);addresses.Items.Clear();addresses.Items.AddRange(service.Addresses);addresses.SelectedIndex=0;var c=await service.Get("/api/config");hotkey.Text=c.GetProperty("hotkey").GetString();await NewCode();await RefreshPaired();status.Text=Localizer.Translate("服务运行中，等待手机扫码");}
 /// <summary>
 /// If the service is stopped, it is started first so the hotkey POST has a target. The device is
 /// then saved and Start runs again to apply it, so a stopped service is started twice.
 /// </summary>
 async Task Apply(){var desiredHotkey=hotkey.Text.Trim();if(service.Running)await service.Post("/api/config",new{hotkey=desiredHotkey});else{await Start();await service.Post("/api/config",new{hotkey=desiredHotkey});}selectedDevice=devices.SelectedIndex>0?devices.SelectedItem!.ToString()??"":"";File.WriteAllText(settingsPath,JsonSerializer.Serialize(new{device=selectedDevice}));await Start();}
 /// <summary>
 /// expiresAt is read as Unix milliseconds, matching the UtcNow comparison in the poll handler.
 /// </summary>
 async Task NewCode(){var c=await service.Post("/api/pairing/code",new{});pairingCode=c.GetProperty("code").GetString();codeExpires=c.GetProperty("expiresAt").GetInt64();RenderCode();}
 void ClearCode(){pairingCode=null;qr.Image?.Dispose();qr.Image=null;pairingUrl.Clear();}
 /// <summary>
 /// The PNG is decoded from a memory stream, and the result is copied into a new Bitmap because a
 /// GDI+ bitmap loaded from a stream needs that stream to stay open. The copy outlives the using
 /// blocks.
 /// </summary>
 void RenderCode(){if(pairingCode==null||addresses.SelectedItem==null)return;var text=$"https://{addresses.SelectedItem}:{service.Port}/?pairingCode={pairingCode}#sha256={service.Fingerprint}";pairingUrl.Text=text;using var data=QRCodeGenerator.GenerateQrCode(text,QRCodeGenerator.ECCLevel.M);using var png=new PngByteQRCode(data);using var stream=new MemoryStream(png.GetGraphic(6));using var bitmap=new Bitmap(stream);qr.Image?.Dispose();qr.Image=new Bitmap(bitmap);}
 private async Task RefreshPaired()
 {
    var response=await service.Get("/api/pairing/devices");
    paired.Items.Clear();
    // The list is rebuilt from scratch. The null-forgiving reads assume every entry has both an id
    // and a name.
    foreach(var device in response.GetProperty("devices").EnumerateArray())paired.Items.Add(new PairedDevice(device.GetProperty("id").GetString()!,device.GetProperty("name").GetString()!));
 }
 /// <summary>
 /// ToString returns Name so the list box shows names, while Id stays available for the revoke
 /// request.
 /// </summary>
 record PairedDevice(string Id,string Name){public override string ToString()=>Name;}
}
