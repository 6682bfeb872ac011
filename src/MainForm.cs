/*
 * Runs the wizard window. The constructor builds a fixed-size layout: a step rail on the left,
 * then a header, a two-column card for step content and an illustration, and a footer with hint,
 * progress and navigation controls. It then wires the polling clock, the tray menu, startup
 * handlers and the update timer. A 1.5-second clock runs Poll (MainForm.Polling.cs), which
 * probes USB or rescans networks and moves the flow on. Update checks store status text and a
 * downloaded installer path in shared fields, and TryApplyApplicationUpdate later launches that
 * installer and closes the form. When saved tablets load on Shown, the form connects to them
 * instead of showing the wizard.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;
using Timer=System.Windows.Forms.Timer;

namespace TabletBridge {
    internal sealed partial class MainForm:Form {
        readonly RememberedDevices remembered=new RememberedDevices();
        readonly NotifyIcon tray=new NotifyIcon();
        readonly Timer updateClock=new Timer();
        internal Func<System.Threading.Tasks.Task> PairingOverride;
        [DllImport("user32.dll")]
        static extern int SetDisplayConfig(uint paths,IntPtr pathArray,uint modes,IntPtr modeArray,uint flags);
        [DllImport("user32.dll")]
        static extern uint GetDpiForWindow(IntPtr window);
        bool appAdvanced;
        bool showInstall;
        bool showBrowser;
        bool preferUsbNetwork;
        bool forceExit,quickSession,quickPending,layoutReady,dpiRefreshPending;
        int quickRetryTick;
        long lastAutoTraySession;
        string selectedDisplayId="";
        TableLayoutPanel mainPage,cardColumns;
        ConnectionFlow flow=new ConnectionFlow();
        readonly CaptureEngine capture=new CaptureEngine();
        AdbBridge adb=new AdbBridge();
        readonly CancellationTokenSource lifetime=new CancellationTokenSource();
        readonly Timer clock=new Timer();
        readonly StepRail rail=new StepRail();
        readonly Label stepLabel=new Label(),title=new Label(),subtitle=new Label(),footerHint=new Label();
        readonly FlowLayoutPanel content=new FlowLayoutPanel();
        readonly GuideIllustration illustration=new GuideIllustration();
        readonly Button back=new Button(),next=new Button(),cancel=new Button();
        readonly ProgressBar progress=new ProgressBar();
        readonly LinkLabel errorDetailsLink=new LinkLabel();
        string lastOperationError="";
        /// <summary>
        /// Internal and assignable, so the connection-permission check can be replaced; by default
        /// it calls FirewallSetup.IsEnabled.
        /// </summary>
        internal Func<NetworkChoice,string,bool> CheckConnectionPermission=FirewallSetup.IsEnabled;
        BridgeServer server;
        CancellationTokenSource operation;
        /// <summary>
        /// Starts as an already-completed task, so awaiting it before any cleanup has run returns
        /// at once.
        /// </summary>
        Task cleanup=Task.FromResult(0);
        /// <summary>
        /// Placeholder USB status shown until the clock's first poll replaces it.
        /// </summary>
        UsbDeviceStatus currentUsb=new UsbDeviceStatus{State=UsbDeviceState.None,Message="태블릿 연결을 기다리고 있습니다."};
        NetworkChoice[] networks=new NetworkChoice[0];
        NetworkChoice selectedNetwork;
        string selectedScreen,notice="",pairAddress="",allowedPeer="";
        bool extended=true,cableConfirmed,sameWifiConfirmed,licenseAccepted;
        bool busy,polling,closing,closeRequested;
        /// <summary>
        /// discoveryGeneration lets the clock discard poll results that were gathered before the
        /// generation changed.
        /// </summary>
        int discoveryGeneration,networkTick;
        int screenCount=-1;
        int usbUnreadyCount;
        /// <summary>
        /// When false, neither the polling clock nor the first update check on Shown is started, so
        /// the form can be built without touching devices or the network.
        /// </summary>
        readonly bool liveChecks;
        Label statusTitle,statusDetail,codeLabel;
        Button actionButton;
        CheckBox consent;
        ComboBox networkList,screenList;
        string readyApplicationUpdate="",applicationUpdateStatus="자동 업데이트 확인 대기";
        bool checkingApplicationUpdate,applyingApplicationUpdate,manualUpdateRequested;
        DpiLayout mainDesign;
        int currentLayoutDpi=96;
        bool arrangingMain;
        TableLayoutPanel navigationFooter;
        bool sessionDisplayDormant;
        bool sessionEndedExplicitly;
        bool restoringSessionDisplay;
        string sessionDisplayCloseError="";
        DisplayControl.Lease displayLease;
        /// <summary>
        /// Internal and assignable; by default it calls DisplayTopology.SetVirtualActive.
        /// </summary>
        internal Func<string,bool,int> SetSessionDisplay=DisplayTopology.SetVirtualActive;
        public MainForm():this(true) {
        }
        internal MainForm(bool enableLiveChecks) {
            SuspendLayout();
            AutoScaleDimensions=new SizeF(96,96);
            // Built-in WinForms scaling is turned off; fonts are set through DpiFonts and the
            // layout is captured in a DpiLayout at the end of the constructor.
            AutoScaleMode=AutoScaleMode.None;
            liveChecks=enableLiveChecks;
            // The flow is preset to Wi-Fi and moved one step forward before the first RenderStep.
            flow.SelectKind(ConnectionKind.Wifi);flow.GoNext();
            Branding.Apply(this);Text="TabletBridge 0.4.13";DpiFonts.Use(this,11,FontStyle.Regular,null);ForeColor=WizardTheme.Ink;BackColor=WizardTheme.Background;
            ClientSize=new Size(1040,780);FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
            // A rail click goes through GoToStageAsync: refused while busy, it shows any step, and
            // pairing starts only when the Display step can advance.
            rail.StepRequested+=async step=>await GoToStageAsync(step);rail.Width=242;rail.Dock=DockStyle.Left;rail.Name="stepRail";Controls.Add(rail);
            var page=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(30,24,30,22)};
            mainPage=page;
            // Rows are a fixed 117 px header, a filling card and a fixed 106 px footer.
            // BringToFront puts the Fill-docked page last in docking order, so it takes the space
            // left beside the left-docked rail.
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));page.RowStyles.Add(new RowStyle(SizeType.Absolute,117));page.RowStyles.Add(new RowStyle(SizeType.Percent,100));page.RowStyles.Add(new RowStyle(SizeType.Absolute,106));Controls.Add(page);page.BringToFront();
            var header=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Margin=Padding.Empty};
            header.RowStyles.Add(new RowStyle(SizeType.Absolute,25));header.RowStyles.Add(new RowStyle(SizeType.Absolute,49));header.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            stepLabel.Dock=DockStyle.Fill;DpiFonts.Use(stepLabel,9,FontStyle.Bold,"Segoe UI");stepLabel.ForeColor=WizardTheme.Accent;title.Dock=DockStyle.Fill;DpiFonts.Use(title,23,FontStyle.Bold,null);title.Name="pageTitle";
            subtitle.Dock=DockStyle.Fill;subtitle.ForeColor=WizardTheme.Muted;DpiFonts.Use(subtitle,11,FontStyle.Regular,null);
            var statusBar=new Panel{Dock=DockStyle.Fill};var aboutLink=new LinkLabel{Text="프로그램 정보",Width=105,Dock=DockStyle.Right,TextAlign=ContentAlignment.MiddleRight};
            aboutLink.LinkClicked+=(s,e)=>{using(var form=new AboutForm())form.ShowDialog(this);};
            statusBar.Controls.Add(stepLabel);statusBar.Controls.Add(aboutLink);header.Controls.Add(statusBar,0,0);header.Controls.Add(title,0,1);header.Controls.Add(subtitle,0,2);page.Controls.Add(header,0,0);
            var card=new RoundedPanel{Dock=DockStyle.Fill,Margin=Padding.Empty};
            var columns=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,BackColor=Color.White};
            cardColumns=columns;
            // The card splits 64/36 between step content and illustration; content flows top-down
            // without wrapping and scrolls, and FitContent runs whenever its size changes.
            columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,64));columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,36));content.Dock=DockStyle.Fill;content.FlowDirection=FlowDirection.TopDown;content.WrapContents=false;content.AutoScroll=true;content.BackColor=Color.White;content.Margin=new Padding(0,0,20,0);content.Name="currentStepContent";content.SizeChanged+=(s,e)=>FitContent();
            columns.Controls.Add(content,0,0);columns.Controls.Add(illustration,1,0);card.Controls.Add(columns);page.Controls.Add(card,0,1);
            var footer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=3,Margin=Padding.Empty,Padding=new Padding(0,12,0,0)};
            navigationFooter=footer;
            // The first column stretches while the back, cancel and next columns are fixed width.
            // The rows are a 30 px hint, a 5 px progress strip and the button row; the hint and
            // progress span all four columns.
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,115));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,105));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,240));footer.RowStyles.Add(new RowStyle(SizeType.Absolute,30));footer.RowStyles.Add(new RowStyle(SizeType.Absolute,5));footer.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            footerHint.Dock=DockStyle.Fill;footerHint.AutoEllipsis=true;footerHint.ForeColor=WizardTheme.Muted;footerHint.Name="wizardHint";footer.Controls.Add(footerHint,0,0);footer.SetColumnSpan(footerHint,4);
            progress.Dock=DockStyle.Fill;progress.Visible=false;footer.Controls.Add(progress,0,1);footer.SetColumnSpan(progress,4);
            back.Text="← 이전";back.Name="previousStep";Style(back,false);back.Dock=DockStyle.Fill;back.Click+=(s,e)=>GoBack();
            next.Name="nextStep";Style(next,true);next.Dock=DockStyle.Fill;next.Click+=async(s,e)=>await Next();
            // Cancel only signals the current operation's token; it does nothing when no operation
            // is running.
            cancel.Text="준비 취소";cancel.Visible=false;Style(cancel,false);cancel.Dock=DockStyle.Fill;cancel.Click+=(s,e)=>{if(operation!=null)operation.Cancel();};
            errorDetailsLink.Text="오류 내용 · 처리 방법 보기";errorDetailsLink.Visible=false;errorDetailsLink.Dock=DockStyle.Fill;errorDetailsLink.TextAlign=ContentAlignment.MiddleLeft;errorDetailsLink.LinkClicked+=(s,e)=>{using(var dialog=new OperationErrorForm(lastOperationError))dialog.ShowDialog(this);};
            footer.Controls.Add(errorDetailsLink,0,2);footer.Controls.Add(back,1,2);footer.Controls.Add(cancel,2,2);footer.Controls.Add(next,3,2);page.Controls.Add(footer,0,2);
            // The polling flag stops overlapping ticks, because the awaits yield back to the
            // message loop. The generation is captured before polling. For example, if
            // discoveryGeneration moves from 4 to 5 during the awaits, 4 != 5 and the results are
            // dropped, as they are when the form is closing or busy.
            clock.Interval=1500;clock.Tick+=async(s,e)=>await Poll();
            // Live checks start the poll clock now and the update clock once the form loads.
            if(liveChecks){clock.Start();Load+=MainForm_Load;}
            // SystemEvents is static, so this handler is removed on FormClosed; otherwise the
            // event would keep the closed form reachable.
            SystemEvents.DisplaySettingsChanged+=ScreensChanged;
            FormClosing+=OnClosing;FormClosed+=(s,e)=>{SystemEvents.DisplaySettingsChanged-=ScreensChanged;lifetime.Dispose();clock.Dispose();};
            tray.Icon=Branding.AppIcon;tray.Text="TabletBridge · 저장된 태블릿 연결 대기";var menu=new ContextMenuStrip();
            menu.Items.Add("TabletBridge 열기",null,(s,e)=>RestoreWindow());
            // This tray item marks the check as manual and shows a checking status. It runs the
            // check with prompts, then tries to start any installer that is ready.
            menu.Items.Add("업데이트 확인",null,async(s,e)=>{manualUpdateRequested=true;applicationUpdateStatus="업데이트 확인 중";await CheckApplicationUpdateAsync(true);TryApplyApplicationUpdate();});
            menu.Items.Add("태블릿 연결 종료",null,(s,e)=>EndCurrentSession());menu.Items.Add("프로그램 종료",null,(s,e)=>{forceExit=true;Close();});
            tray.ContextMenuStrip=menu;menu.Opening+=(s,e)=>DpiMenus.Prepare(menu);tray.DoubleClick+=(s,e)=>RestoreWindow();
            // A close request made before Shown skips all startup work.
            Shown+=async(s,e)=>{if(closeRequested)return;var command=Bridge.LaunchCommand.Current();
                // With saved tablets, the form connects to them instead of showing the wizard; a
                // ConnectSaved command also calls ReplaceQuickDesktop.
                if(remembered.Load()){lastAutoTraySession=remembered.LastUsedUtc;await TryQuickConnectAsync();if(command.Kind=="ConnectSaved")ReplaceQuickDesktop();return;}
                // Without saved tablets, Repair starts guided repair and an ordinary launch shows
                // the window. An update-check-only launch stays hidden and queues a quick retry
                // only when the status reads unavailable or waiting for a tablet.
                if(command.Kind=="Repair")StartGuidedRepair();else if(!command.UpdateCheckOnly)Show();
                else if((applicationUpdateStatus.StartsWith("사용할 수 없음:")||applicationUpdateStatus=="태블릿 연결을 기다리는 중")&&!closeRequested)QueueQuickRetry(command);};
            // The interval is 6 × 60 × 60 × 1000 = 21,600,000 ms, i.e. six hours between automatic
            // checks.
            updateClock.Interval=6*60*60*1000;updateClock.Tick+=async(s,e)=>await CheckApplicationUpdateAsync(false);
            if(liveChecks)
                Shown+=async(s,e)=>await CheckApplicationUpdateAsync(false);
            // Reflow runs only after layoutReady is set and only in the Normal state, so
            // minimizing to the tray does not reflow; the end of a drag-resize queues a full
            // layout.
            SizeChanged+=(s,e)=>{if(layoutReady&&WindowState==FormWindowState.Normal)Reflow();};
            ResizeEnd+=(s,e)=>QueueMainLayout();
            // Layout passes run from the first Shown on, when the window's DPI is known.
            Shown+=(s,e)=>{layoutReady=true;QueueMainLayout();};
            // The tray icon is hidden before disposal so it does not stay in the notification area
            // after exit.
            FormClosed+=(s,e)=>{updateClock.Dispose();tray.Visible=false;tray.Dispose();menu.Dispose();};
            // DpiLayout is created after ResumeLayout so it sees the finished layout; RenderStep
            // then draws the first step.
            ResumeLayout(true);mainDesign=new DpiLayout(this);RenderStep();
        }
        /// <summary>
        /// Brings the window back from the tray and hides the tray icon; it is ignored once the
        /// form is closing or disposed.
        /// </summary>
        internal void RestoreWindow() {
            if(closing||IsDisposed)return;
            Show();WindowState=FormWindowState.Normal;ShowInTaskbar=true;tray.Visible=false;QueueMainLayout();Activate();
        }
        bool TryApplyApplicationUpdate(){
            // Refuses when closing or already applying, when updates are disabled and no manual
            // request is pending, or when no installer is ready. It also refuses when
            // ApplicationUpdate.CanApply rejects the current state: busy, an authenticated viewer
            // connected, or any owned dialog visible.
            if(closing||applyingApplicationUpdate||((!manualUpdateRequested&&!ApplicationUpdate.Enabled)||string.IsNullOrEmpty(readyApplicationUpdate)||!ApplicationUpdate.CanApply(busy,server!=null&&server.HasAuthenticatedViewer,OwnedForms.Any(f=>f.Visible))))return false;
            try{
                // The installer is started through the shell with --install-current, working in
                // its own folder. The form then marks itself applying and forces its own close; if
                // the launch throws, the status is set and false is returned.
                Process.Start(new ProcessStartInfo(readyApplicationUpdate,"--install-current"){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(readyApplicationUpdate)});
                applyingApplicationUpdate=true;forceExit=true;Close();return true;
            }catch(Exception){applicationUpdateStatus="업데이트 설치를 시작하지 못했습니다.";return false;}
        }
    }
}
