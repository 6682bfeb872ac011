/*
 * Holds the setup entry point and the install steps. With the single argument --install-current,
 * it installs into the located folder without a window and relaunches the app, reporting only
 * through the exit code and standard error. Otherwise it shows InstallForm, one instance per
 * session. InstallAsync extracts the embedded packages to a fresh temporary folder and checks
 * their hashes and file lists. It then closes the running copy, copies the files with backup and
 * rollback, and records the location that FindDestination reads on the next run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Linq;

namespace TabletBridge {
 internal static class InstallerProgram{
  [STAThread] static void Main(string[] args){
   Branding.Initialize();Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   if(args.Length==1&&args[0]=="--install-current"){
    try{
     var destination=InstallEngine.FindDestination();
     // Main blocks while the install runs on the thread pool. GetAwaiter().GetResult() rethrows
     // the original exception rather than an AggregateException, so its own message is printed.
     System.Threading.Tasks.Task.Run(()=>InstallEngine.InstallAsync(destination,new Progress<SetupProgress>())).GetAwaiter().GetResult();
     InstallEngine.LaunchApp(destination);
     Environment.ExitCode=0;
    }catch(Exception ex){Console.Error.WriteLine(ex.Message);Environment.ExitCode=1;}
    return;
   }
   using(var mutex=new Mutex(false,@"Local\TabletBridge.Setup")){
    bool owned=false;
    // WaitOne(0) does not wait, so a second instance just returns. An abandoned mutex still grants
    // ownership, which is why owned is set there too.
    try{try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
     if(!owned)return;
     using(var form=new InstallForm())Application.Run(form);}finally{if(owned)mutex.ReleaseMutex();}
   }
  }
 }
 internal static class InstallEngine{
  internal static string ProgramRoot{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","TabletBridge");}}
  /// <summary>
  /// The trailing separator stops sibling folders from matching by prefix, so with the root
  /// ...\Programs\TabletBridge\, a file under ...\Programs\TabletBridgeOld\ is rejected.
  /// </summary>
  internal static bool Inside(string file,string directory){string root=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;return Path.GetFullPath(file).StartsWith(root,StringComparison.OrdinalIgnoreCase);}
  /// <summary>
  /// Tries the folders in this order: the folder of a running TabletBridge.exe under ProgramRoot,
  /// then the recorded InstallLocation if it lies under ProgramRoot, then the versioned folder if
  /// it already holds the executable, and otherwise the "current" folder.
  /// </summary>
  internal static string FindDestination(){
   var running=Process.GetProcessesByName("TabletBridge").Select(p=>{try{return p.MainModule.FileName;}catch{return "";}finally{p.Dispose();}}).Where(p=>p.Length>0&&Inside(p,ProgramRoot)&&Path.GetFileName(p)=="TabletBridge.exe").ToArray();
   if(running.Length>0)return Path.GetDirectoryName(running[0]);
   using(var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\BRASATIA\TabletBridge")){
    var location=key==null?"":Convert.ToString(key.GetValue("InstallLocation"));
    if(!string.IsNullOrWhiteSpace(location)&&Inside(Path.Combine(location,"TabletBridge.exe"),ProgramRoot))return location;
   }
   string versioned=Path.Combine(ProgramRoot,"0.4.1");
   if(!File.Exists(Path.Combine(versioned,"TabletBridge.exe")))return Path.Combine(ProgramRoot,"current");
   return versioned;
  }
  internal static bool DriverInstalled(){
   // A virtual display from DisplayTopology is enough. Otherwise, root-enumerated display devices
   // in the registry are scanned for the hardware ID.
   if(DisplayTopology.GetDisplays().Any(d=>d.Virtual))return true;
   using(var root=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\ROOT\DISPLAY"))
    if(root!=null)foreach(string name in root.GetSubKeyNames())using(var key=root.OpenSubKey(name)){
     var ids=key.GetValue("HardwareID") as string[];
     if(ids!=null&&ids.Any(id=>string.Equals(id,@"Root\MttVDD",StringComparison.OrdinalIgnoreCase)))return true;
    }
   return false;
  }
  /// <summary>
  /// BitConverter yields dash-separated hex such as AB-CD, so the dashes are removed before a
  /// case-insensitive compare.
  /// </summary>
  internal static void Verify(string file,string expected){using(var sha=SHA256.Create())using(var stream=File.OpenRead(file))if(!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""),expected,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("설치 파일 검증에 실패했습니다. 설치 파일을 다시 받으세요.");}
  internal static string[] ValidatePayload(string directory){
   string[] expected={"TabletBridge.exe","TabletBridge.exe.config","TabletBridge.ico","TabletBridge-Android-0.4.13.apk","README.md","THIRD-PARTY.md","VERIFICATION.md"};
   var files=Directory.GetFiles(directory,"*",SearchOption.AllDirectories);
   // The folder must hold exactly the seven listed files at its top level. An extra file, a
   // missing one, or any file in a subfolder is rejected.
   if(files.Length!=expected.Length||expected.Any(n=>!File.Exists(Path.Combine(directory,n)))||files.Any(f=>Path.GetDirectoryName(f)!=directory))throw new InvalidDataException("설치 패키지 구성이 올바르지 않습니다.");
   return expected;
  }
  internal static string ApplyPayload(string prepared,string destination){
   string[] payload=ValidatePayload(prepared);Directory.CreateDirectory(destination);
   if((File.GetAttributes(destination)&FileAttributes.ReparsePoint)!=0)throw new IOException("연결된 폴더에는 설치할 수 없습니다.");
   string parent=Path.GetDirectoryName(destination);
   // The millisecond UTC timestamp gives each run a new folder, so the non-overwriting backup
   // copies below do not collide.
   string backup=Path.Combine(parent,"backups","before-0.4.13-"+DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ"));
   Directory.CreateDirectory(backup);
   var replaced=new List<string>();
   var existing=new HashSet<string>();
   // Every existing file is backed up before any is overwritten. The existing set tells the
   // rollback whether to restore a file or delete it.
   foreach(string name in payload){string old=Path.Combine(destination,name);if(File.Exists(old)){if((File.GetAttributes(old)&FileAttributes.ReparsePoint)!=0)throw new IOException("연결된 파일에는 설치할 수 없습니다.");File.Copy(old,Path.Combine(backup,name),false);existing.Add(name);}}
   // A name joins replaced before its copy starts, so a copy that fails midway is rolled back too.
   try{foreach(string name in payload){replaced.Add(name);File.Copy(Path.Combine(prepared,name),Path.Combine(destination,name),true);}}
   catch{
    foreach(string name in replaced){
     string installed=Path.Combine(destination,name);
     if(existing.Contains(name))File.Copy(Path.Combine(backup,name),installed,true);else File.Delete(installed);
    }
    throw;
   }
   return backup;
  }
  internal static void CloseInstalledApp(string directory){
   string exe=Path.Combine(directory,"TabletBridge.exe");
   foreach(var p in Process.GetProcessesByName("TabletBridge")){using(p){
    string file;try{file=p.MainModule.FileName;}catch{continue;}
    if(!string.Equals(file,exe,StringComparison.OrdinalIgnoreCase))continue;
    // Only processes running this exact executable are closed. The app is asked to close, killed
    // after 1.5 seconds, and the install stops if it has not exited 5 seconds later.
    p.CloseMainWindow();if(!p.WaitForExit(1500)){p.Kill();if(!p.WaitForExit(5000))throw new IOException("실행 중인 TabletBridge를 닫은 뒤 다시 설치하세요.");}
   }}
  }
  internal static void LaunchApp(string directory){Process.Start(new ProcessStartInfo(Path.Combine(directory,"TabletBridge.exe")){UseShellExecute=true,WorkingDirectory=directory});}
  internal static string ExtractResource(string name,string destination,string expected){
   // CreateNew fails if the file exists, so each install relies on its new GUID-named folder. The
   // file is hashed after its stream is closed.
   using(var input=typeof(InstallerProgram).Assembly.GetManifestResourceStream(name)){if(input==null)throw new InvalidDataException("설치 파일에 필요한 항목이 없습니다.");using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None))input.CopyTo(output);}
   Verify(destination,expected);
   return destination;
  }
  internal static async System.Threading.Tasks.Task<string> InstallAsync(string destination,IProgress<SetupProgress> progress){
   string temporary=Path.Combine(Path.GetTempPath(),"TabletBridge-Setup-"+Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(temporary);
   progress.Report(new SetupProgress{Message="PC 프로그램을 확인합니다.",Percent=8});
   string pcZip=ExtractResource("TabletBridge.InstallPayload",Path.Combine(temporary,"pc.zip"),InstallerPayload.PayloadHash);
   string pcDirectory=Path.Combine(temporary,"pc");SetupService.ExtractVerifiedArchive(pcZip,pcDirectory,CancellationToken.None);ValidatePayload(pcDirectory);
   progress.Report(new SetupProgress{Message="가상 모니터 도구를 준비합니다.",Percent=25});
   string driverZip=ExtractResource("TabletBridge.VdcArchive",Path.Combine(temporary,SetupService.VdcArchiveName),SetupService.VdcArchiveHash);
   string tool=await SetupService.ImportVdcArchiveAsync(driverZip,progress,CancellationToken.None).ConfigureAwait(false);
   progress.Report(new SetupProgress{Message="PC 프로그램을 설치합니다. 실행 중인 연결은 잠시 끊어집니다.",Percent=90});
   // The app is closed only after both packages have been extracted and checked, so a bad package
   // leaves it running.
   CloseInstalledApp(destination);ApplyPayload(pcDirectory,destination);
   // This is written only after the files are in place, so FindDestination finds this folder next
   // time.
   using(var key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\BRASATIA\TabletBridge")){key.SetValue("InstallLocation",destination);key.SetValue("Version","0.4.13");}
   progress.Report(new SetupProgress{Message="PC 프로그램과 가상 모니터 도구가 설치되었습니다.",Percent=100});
   return tool;
  }
 }
}
