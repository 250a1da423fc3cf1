/*
 * Downloads two application packages, checks each against a SHA-256 digest sent by the server, and
 * swaps them into fixed install folders before launching them. Main relaunches the process
 * elevated when it is not running as administrator; otherwise it shows the Installer form, whose
 * button starts Run. Run creates a per-run temp folder and log, fetches both archives on worker
 * threads through Download, and verifies each with Validate. It then calls Install for each
 * package in turn, which stops running copies, stages the new files and renames folders so that a
 * failure puts the previous folder back. On success both programs start and the form closes; on
 * failure the log opens in Notepad.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Download tries each array in order, and the first URL that answers 200 with a digest header
    /// is used.
    /// </summary>
    private static readonly string[] PortalUrls = new string[]{ "https://acesso.central.example/api/public/portal-installer" };
    private static readonly string[] OrderUrls = new string[]{ "https://acesso.central.example/api/public/order-installer" };
    [STAThread]
    private static void Main()
    {
        // Without administrator rights the process starts a new copy of itself with the runas
        // verb, which raises the elevation prompt, and this copy exits either way; a declined
        // prompt surfaces as an exception that is shown to the user.
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
        {
            try { Process.Start(new ProcessStartInfo(Application.ExecutablePath){ Verb="runas", UseShellExecute=true }); }
            catch (Exception ex) { MessageBox.Show("Autorize o instalador na janela do Windows.\r\n\r\n"+ex.Message, "Instalador EVVONEX OS"); }
            return;
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Installer());
    }
    private sealed class Installer : Form
    {
        private readonly Button go = new Button(); private readonly Label title = new Label(), status = new Label(); private readonly ProgressBar progress = new ProgressBar();
        /// <summary>
        /// Both paths are set at the start of Run and read by Log and Install, so those only have a
        /// destination once Run has begun.
        /// </summary>
        private string temp, log;
        public Installer()
        {
            Text="Instalador EVVONEX OS"; Width=590; Height=285; StartPosition=FormStartPosition.CenterScreen; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false;
            title.SetBounds(28,22,520,42); title.Font=new Font("Segoe UI",16,FontStyle.Bold); title.Text="Portal do Cliente + Ordem de Serviço";
            status.SetBounds(28,70,520,54); status.Text="Instala as versões mais recentes publicadas na Central e cria os dois atalhos.";
            // The async lambda resumes on the UI thread after each await, so Run can touch
            // controls directly between its awaited downloads.
            go.SetBounds(28,132,520,46); go.Text="Instalar EVVONEX OS"; go.Font=new Font("Segoe UI",10,FontStyle.Bold); go.Click+=async(s,e)=>await Run();
            progress.SetBounds(28,198,520,24); Controls.AddRange(new Control[]{title,status,go,progress});
        }
        /// <summary>
        /// Calls from other threads are re-posted to the UI thread; the percentage is clamped
        /// because ProgressBar rejects values outside 0 to 100, so 120 becomes 100.
        /// </summary>
        private void SetStatus(string value,int percent){ if(InvokeRequired){BeginInvoke((Action)(()=>SetStatus(value,percent)));return;} status.Text=value; progress.Value=Math.Max(0,Math.Min(100,percent)); }
        /// <summary>
        /// Write errors are swallowed so that a locked or missing log file never aborts the
        /// install.
        /// </summary>
        private void Log(string value){ try{File.AppendAllText(log,DateTime.Now.ToString("s")+" "+value+Environment.NewLine);}catch{} }
        private async Task Run()
        {
            // A GUID-named folder keeps repeated runs from sharing downloads, extracted files or
            // the log.
            go.Enabled=false; temp=Path.Combine(Path.GetTempPath(), "EVVONEX-Instalacao-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp); log=Path.Combine(temp,"instalacao.log");
            try
            {
                // Forces TLS 1.2 for the HttpWebRequest calls made by Download.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; ServicePointManager.Expect100Continue = false;
                Log("Instalação iniciada. Bancos, backups, licença e credenciais ficam fora das pastas App e serão preservados.");
                string portalZip=Path.Combine(temp,"portal.zip"), orderZip=Path.Combine(temp,"ordem.zip");
                // Only the network transfer runs on the thread pool; Validate, and later Install,
                // run on the UI thread after the await.
                SetStatus("Baixando o Portal do Cliente atual…",5); string portalHash=await Task.Run(()=>Download(PortalUrls,portalZip,"Portal")); Validate(portalZip,portalHash);
                SetStatus("Baixando a Ordem de Serviço atual…",35); string orderHash=await Task.Run(()=>Download(OrderUrls,orderZip,"Ordem de Serviço")); Validate(orderZip,orderHash);
                // Both packages are downloaded and verified before either is installed, so a bad
                // second package leaves both existing installs untouched.
                SetStatus("Atualizando o Portal sem apagar o vínculo…",68); Install(portalZip,"EVVONEX Portal do Cliente.exe",@"C:\EVVONEX Software\EVVONEX Portal do Cliente\App","EVVONEX Portal do Cliente.lnk");
                SetStatus("Atualizando a Ordem sem tocar no banco…",84); Install(orderZip,"EVVONEX Ordem de Servico.exe",@"C:\EVVONEX Software\EVVONEX Ordem de Servico\App","EVVONEX Ordem de Servico.lnk");
                SetStatus("Instalação concluída. Abrindo os programas…",100);
                Start(@"C:\EVVONEX Software\EVVONEX Portal do Cliente\App\EVVONEX Portal do Cliente.exe"); Start(@"C:\EVVONEX Software\EVVONEX Ordem de Servico\App\EVVONEX Ordem de Servico.exe");
                MessageBox.Show("Portal do Cliente e Ordem de Serviço instalados com sucesso.\r\n\r\nOs atalhos foram criados na Área de Trabalho. Bancos, cadastros, ordens, licença e login salvo foram preservados.\r\n\r\nEm um computador novo, faça o primeiro acesso com o cadastro e a licença autorizados pela Central.","EVVONEX OS",MessageBoxButtons.OK,MessageBoxIcon.Information); Close();
            }
            catch(Exception ex) { Log(ex.ToString()); go.Enabled=true; SetStatus("Não foi possível concluir. A versão anterior foi preservada.",0); try{Process.Start(new ProcessStartInfo("notepad.exe","\""+log+"\"") {UseShellExecute=true});}catch{} MessageBox.Show(ex.Message,"Instalador EVVONEX OS",MessageBoxButtons.OK,MessageBoxIcon.Error); }
        }
        /// <summary>
        /// Streams the body to output and returns the digest from the response header; each failing
        /// URL is logged and remembered, and when every URL fails, the last error becomes the inner
        /// exception.
        /// </summary>
        private string Download(string[] urls,string output,string label)
        {
            Exception last=null;
            foreach(var url in urls){
                try{
                    // Timeout bounds the wait for the response at 30 s, and ReadWriteTimeout
                    // bounds each read of the body at 90 s.
                    var request=(HttpWebRequest)WebRequest.Create(url); request.Method="GET"; request.Timeout=30000; request.ReadWriteTimeout=90000; request.UserAgent="EVVONEX-OS-Installer/2.0"; request.KeepAlive=false;
                    // A missing header is coalesced to empty and rejected before the file is
                    // created; the body is copied in 128 KB chunks.
                    using(var response=(HttpWebResponse)request.GetResponse()){ if(response.StatusCode!=HttpStatusCode.OK) throw new Exception("Servidor respondeu "+(int)response.StatusCode); var hash=response.Headers["x-bf-sha256"] ?? ""; if(string.IsNullOrWhiteSpace(hash)) throw new Exception("A Central não informou a assinatura SHA-256 de "+label); using(var input=response.GetResponseStream())using(var file=File.Create(output)){ var b=new byte[131072]; int n; while((n=input.Read(b,0,b.Length))>0) file.Write(b,0,n);} return hash; }
                }catch(Exception ex){ last=ex; Log(url+": "+ex.Message);}
            }
            throw new Exception("A Central não disponibilizou o pacote de "+label+" por HTTPS nem HTTP.",last);
        }
        /// <summary>
        /// Files under 1,000,000 bytes are rejected before hashing; the digest becomes uppercase
        /// hex without dashes and is compared ignoring case, so a lowercase header value also
        /// matches.
        /// </summary>
        private static void Validate(string file,string expected){
            if(!File.Exists(file)||new FileInfo(file).Length<1000000)throw new Exception("Pacote vazio ou incompleto."); using(var sha=SHA256.Create()){ using(var stream=File.OpenRead(file)){ var actual=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""); if(!actual.Equals(expected,StringComparison.OrdinalIgnoreCase))throw new Exception("O pacote não passou na verificação de segurança.");}}
        }
        /// <summary>
        /// Uses the folder holding the first exe matching exeName as the application root and
        /// copies it to target.new. The live folder is renamed to target.previous and the staged
        /// one to target; if the exe check or the shortcut fails, the catch deletes the new target,
        /// moves previous back and rethrows.
        /// </summary>
        private void Install(string zip,string exeName,string target,string shortcutName){
            var extract=Path.Combine(temp,Guid.NewGuid().ToString("N")); var staging=target+".new"; var old=target+".previous"; ZipFile.ExtractToDirectory(zip,extract);
            // Running copies are stopped before any folder is moved, because open files inside
            // target would block the rename.
            var source=Directory.GetFiles(extract,exeName,SearchOption.AllDirectories).FirstOrDefault(); if(source==null)throw new Exception("Executável oficial não encontrado: "+exeName); Stop(exeName,target);
            // Leftovers from an interrupted earlier run are deleted so the copy starts from an
            // empty staging folder.
            if(Directory.Exists(staging))Directory.Delete(staging,true); Copy(Directory.GetParent(source).FullName,staging); var newExe=Path.Combine(staging,exeName); if(!File.Exists(newExe))throw new Exception("Pacote extraído sem executável válido: "+exeName);
            // Removing the backup is best effort; if it fails, target.previous stays behind but
            // the install still succeeds.
            if(Directory.Exists(old))Directory.Delete(old,true); if(Directory.Exists(target))Directory.Move(target,old); try{ Directory.Move(staging,target); var final=Path.Combine(target,exeName); if(!File.Exists(final))throw new Exception("Falha ao validar "+exeName); Shortcut(final,target,shortcutName); try{ if(Directory.Exists(old))Directory.Delete(old,true);}catch{} Log(exeName+" instalado com troca atômica.");}
            catch{ try{ if(Directory.Exists(target))Directory.Delete(target,true); if(Directory.Exists(old))Directory.Move(old,target);}catch{} throw; }
        }
        /// <summary>
        /// Matches by process name or by an executable path under target, asks for a normal close,
        /// waits up to 3 s and then kills. Processes whose module path cannot be read throw and are
        /// skipped.
        /// </summary>
        private static void Stop(string exeName,string target){ var name=Path.GetFileNameWithoutExtension(exeName); foreach(var p in Process.GetProcesses()){ try{ var path=p.MainModule.FileName; if(string.Equals(p.ProcessName,name,StringComparison.OrdinalIgnoreCase)||path.StartsWith(target,StringComparison.OrdinalIgnoreCase)){p.CloseMainWindow(); if(!p.WaitForExit(3000)){p.Kill();p.WaitForExit(3000);}}}catch{}}}
        /// <summary>
        /// Paths are mapped by replacing the source text with target, e.g. extract\pkg\lib\a.dll
        /// becomes App.new\lib\a.dll; directories are created first so every file copy has a
        /// folder.
        /// </summary>
        private static void Copy(string source,string target){ Directory.CreateDirectory(target); foreach(var dir in Directory.GetDirectories(source,"*",SearchOption.AllDirectories))Directory.CreateDirectory(dir.Replace(source,target)); foreach(var file in Directory.GetFiles(source,"*",SearchOption.AllDirectories))File.Copy(file,file.Replace(source,target),true); }
        /// <summary>
        /// Writes the .lnk to the current user's desktop through the WScript.Shell COM object,
        /// doubling single quotes so paths stay inside PowerShell literals. A nonzero exit code
        /// throws, which makes Install roll back.
        /// </summary>
        private static void Shortcut(string exe,string dir,string name){ var link=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),name); var command="$w=New-Object -ComObject WScript.Shell;$l=$w.CreateShortcut('"+link.Replace("'","''")+"');$l.TargetPath='"+exe.Replace("'","''")+"';$l.WorkingDirectory='"+dir.Replace("'","''")+"';$l.IconLocation='"+exe.Replace("'","''")+",0';$l.Save()"; var p=Process.Start(new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -WindowStyle Hidden -Command \""+command+"\""){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden}); p.WaitForExit(); if(p.ExitCode!=0)throw new Exception("Não foi possível criar o atalho "+name); }
        /// <summary>
        /// A missing executable is skipped without error, and the app folder becomes the working
        /// directory.
        /// </summary>
        private static void Start(string exe){ if(File.Exists(exe)) Process.Start(new ProcessStartInfo(exe){ WorkingDirectory=Path.GetDirectoryName(exe), UseShellExecute=true}); }
    }
}
