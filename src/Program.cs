/*
 * Runs embedded PowerShell scripts from a small window that lists detected desktop app
 * installations, restarts checked running ones, and checks for or applies updates. Each action
 * goes through Run, which writes a resource script to a temp file, runs powershell.exe on a
 * thread-pool thread and returns trimmed standard output, or throws on a nonzero exit. Busy
 * disables the controls while a script runs, and the form refuses to close then. Main also has a
 * windowless scan mode and otherwise allows one window per session through a named mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class RescueApp : Form
{
    const string Version = "2.0.0", Manifest = "https://downloads.example/downloads/chatgpt-rescue/latest.json";
    CheckedListBox apps = new CheckedListBox(); Button scan = new Button(), restart = new Button(), check = new Button(), update = new Button();
    Label status = new Label(); bool busy;
    /// <summary>
    /// A name that matches no embedded resource gives a null stream, which the StreamReader
    /// constructor rejects with an exception.
    /// </summary>
    static string Script(string name){using (Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) using (StreamReader r=new StreamReader(s)) return r.ReadToEnd();}
    private sealed class ScriptJob
    {
        public string resource, arguments;
        public string Execute(){
            // The GUID makes each temp script path unique, so overlapping runs never overwrite
            // each other's file.
            string script=RescueApp.Script(resource); string path=Path.Combine(Path.GetTempPath(),"rescue-"+Guid.NewGuid().ToString("N")+".ps1");
            // The full System32 path is used, so the PATH variable does not decide which
            // powershell.exe runs.
            try{File.WriteAllText(path,script,Encoding.UTF8);string exe=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell\\v1.0\\powershell.exe");
                var info=new ProcessStartInfo(exe,"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""+path+"\" "+arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
                // Both pipes are read asynchronously before WaitForExit, so a script that fills
                // one pipe cannot stall while the other goes unread. A nonzero exit code becomes
                // an exception carrying the combined output and error text.
                using(Process p=Process.Start(info)){var output=p.StandardOutput.ReadToEndAsync();var error=p.StandardError.ReadToEndAsync();p.WaitForExit();Task.WaitAll(output,error);if(p.ExitCode!=0)throw new Exception((output.Result+"\r\n"+error.Result).Trim());return output.Result.Trim();}
            }finally{try{File.Delete(path);}catch{}}
        }
    }
    /// <summary>
    /// The script runs off the UI thread. Each await in the handlers resumes on the UI thread,
    /// where the controls are then updated.
    /// </summary>
    static async Task<string> Run(string resource,string arguments){return await Task.Run(new ScriptJob{resource=resource,arguments=arguments}.Execute);}
    private RescueApp()
    {
        Text="ChatGPT Rescue "+Version; ClientSize=new Size(685,408); StartPosition=FormStartPosition.CenterScreen; Font=new Font("Segoe UI",10F);
        var title=new Label(){Text="ChatGPT Rescue",Font=new Font("Segoe UI",19F,FontStyle.Bold),Location=new Point(20,14),Size=new Size(540,42)};
        var info=new Label(){Text="Detect running ChatGPT desktop builds. Restart only explicitly selected apps.\r\nRestart can interrupt unsaved messages, sessions, and ongoing work.",Location=new Point(21,65),Size=new Size(640,48)};
        apps.SetBounds(21,125,643,154);apps.CheckOnClick=true;apps.HorizontalScrollbar=true;
        scan.Text="Scan again";scan.SetBounds(21,293,125,38);restart.Text="Restart selected";restart.SetBounds(166,293,175,38);restart.Enabled=false;
        check.Text="Check updates";check.SetBounds(360,293,144,38);update.Text="Install update";update.SetBounds(520,293,144,38);
        status.SetBounds(21,348,645,47);status.Text="Scanning...";
        Controls.AddRange(new Control[]{title,info,apps,scan,restart,check,update,status});
        Shown+=async(s,e)=>{await Scan();};
        scan.Click+=async(s,e)=>{await Scan();};
        // ItemCheck fires before the checked state changes, so the enable test is deferred with
        // BeginInvoke until CheckedItems reflects the click.
        apps.ItemCheck+=(s,e)=>BeginInvoke(new Action(()=>{restart.Enabled=!busy&&apps.CheckedItems.Count>0;}));
        restart.Click+=async(s,e)=>{await Restart();};
        check.Click+=async(s,e)=>{await Update("Check");};
        update.Click+=async(s,e)=>{await Update("Apply");};
        FormClosing+=(s,e)=>{if(busy){e.Cancel=true;status.Text="Finish the current operation first.";}};
    }
    /// <summary>
    /// Restart stays disabled unless the app is idle and at least one row is checked.
    /// </summary>
    void Busy(bool b){busy=b;scan.Enabled=!b;apps.Enabled=!b;check.Enabled=!b;update.Enabled=!b;restart.Enabled=!b&&apps.CheckedItems.Count>0;}
    async Task Scan(){
        Busy(true);status.Text="Detecting installed and running ChatGPT apps...";
        // The worker prints a JSON array of rows. Each row is pre-checked when it has running
        // processes, so by default a restart targets every running installation.
        try{var json=await Run("worker.ps1","-Mode Scan");var ser=new JavaScriptSerializer();var rows=ser.Deserialize<List<AppRow>>(json);apps.Items.Clear();foreach(var r in rows)apps.Items.Add(r,r.ProcessCount>0);
            status.Text=rows.Count==0?"No registered ChatGPT desktop installation detected. Check diagnostics if app is open.":"Detected "+rows.Count+" installation(s). Checked rows are running; only those can be restarted.";
        }catch(Exception ex){status.Text="Scan failed: "+ex.Message;}finally{Busy(false);}
    }
    async Task Restart(){
        // Checked rows without processes are dropped, and only their keys are sent.
        var selected=new List<string>();foreach(AppRow r in apps.CheckedItems) if(r.ProcessCount>0) selected.Add(r.Key);
        if(selected.Count==0)return;Busy(true);status.Text="Restarting selected instances...";
        // The keys go as a JSON array in Base64, so quotes or spaces cannot break the command
        // line; for example ["a"] becomes WyJhIl0=.
        try{status.Text=await Run("worker.ps1","-Mode Restart -Selected "+Convert.ToBase64String(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(selected))));}
        catch(Exception ex){MessageBox.Show(this,ex.Message,"Restart failure",MessageBoxButtons.OK,MessageBoxIcon.Warning);}finally{Busy(false);}
        // The list is rescanned whether the restart succeeded or failed.
        await Scan();
    }
    async Task Update(string mode){
        Busy(true);status.Text=mode=="Check"?"Checking authenticated release metadata...":"Verifying update...";
        // After a validated Apply, busy is cleared first so the FormClosing handler does not
        // cancel the exit.
        try{string result=await Run("update.ps1","-Mode "+mode+" -ManifestUrl "+Manifest+" -CurrentVersion "+Version+" -CurrentExe \""+Application.ExecutablePath+"\" -AppPid "+Process.GetCurrentProcess().Id);status.Text=result;if(mode=="Apply"&&result.StartsWith("Validated update")){busy=false;Application.Exit();}}
        catch(Exception ex){status.Text=ex.Message;}finally{Busy(false);}
    }
    [STAThread] static void Main(string[] args){
        // With exactly two arguments, "--scan-check" and a path, the scan JSON is written to that
        // file without any window.
        if(args.Length==2&&args[0]=="--scan-check"){File.WriteAllText(args[1],Run("worker.ps1","-Mode Scan").GetAwaiter().GetResult());return;}
        // A second launch in the same session fails to create the mutex and exits silently.
        bool created;using(var mutex=new System.Threading.Mutex(true,@"Local\ChatGPTRescueV2",out created)){if(!created)return;Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new RescueApp());}
    }
}
