/*
 * Tests the NativeHost executable's command-line behaviour by launching it under mono with a
 * config file and checking its exit code and JSON output. Most helpers parse only the first line
 * of standard output. A process identity (pid, start time, path) comes from the identity command,
 * and focus, close-window and serve take it back as arguments. The tests cover argument
 * validation, identity lookup, focusing and closing a real X window, and the parent checks that
 * serve makes.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;
// Runs the built NativeHost.exe under mono as the parent application does; the repo root is the working folder.
public class NativeHostTests{
 /// <summary>
 /// Climbs four levels from the test output folder to the repository root, which the relative
 /// config and executable paths in Start rely on.
 /// </summary>
 static readonly string Root=Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,"../../../.."));
 static Process Start(params string[] args){var i=new ProcessStartInfo("mono"){WorkingDirectory=Root,RedirectStandardInput=true,RedirectStandardOutput=true};foreach(var a in new[]{"--config","stubs/win32.config","src/bin/Debug/net48/NativeHost.exe"}.Concat(args))i.ArgumentList.Add(a);return Process.Start(i);}
 /// <summary>
 /// Output is read to the end before WaitForExit, so a full pipe cannot stall the child. Only the
 /// text before the first newline is parsed.
 /// </summary>
 static (int code,JsonNode line) Run(params string[] args){using var p=Start(args);var o=p.StandardOutput.ReadToEnd();p.WaitForExit();return(p.ExitCode,JsonNode.Parse(o.Split('\n')[0]));}
 /// <summary>
 /// A new GUID suffix on every call gives each run its own pipe name.
 /// </summary>
 static string Pipe()=>"--pipe=shougong-land-"+Guid.NewGuid().ToString("N");
 static JsonNode Identity(int pid)=>Run("identity",pid.ToString()).line;
 /// <summary>
 /// Builds the pid, start, path triple in the order the commands expect.
 /// </summary>
 static string[] Named(Process p){var i=Identity(p.Id);return[p.Id.ToString(),(string)i["start"],(string)i["path"]];}
 static void Prints(int code,string json,(int code,JsonNode line) r)=>Assert.Equal((code,json),(r.code,r.line.ToJsonString()));
 static void Fails(string reason,(int code,JsonNode line) r){Assert.Equal(1,r.code);Assert.Equal("error",(string)r.line["type"]);Assert.Equal(reason,(string)r.line["reason"]);}
 [Fact]public void UsageErrorsAreArgInvalid(){string pipe=Pipe(),pid="--parent-pid=1",start="--parent-start=1",path="--parent-path=/bin/sh";
  // The cases are no arguments, an unknown command, serve without a path, a repeated pipe, and a
  // pipe suffix unlike the generated one.
  foreach(var args in new[]{[],["kill","1"],["serve",pipe,pid,start],["serve",pipe,pipe,pid,start],new[]{"serve","--pipe=shougong-land-x",pid,start,path}})Fails("ARG_INVALID",Run(args));}
 [Fact]public void IdentityNamesAProcess(){using var s=Process.Start("sleep","30");try{var i=Identity(s.Id);Assert.Equal(s.Id,(int)i["pid"]);Assert.Equal("/usr/bin/sleep",(string)i["path"]);Assert.Equal(Environment.ProcessId,(int)i["parentPid"]);
  // The start value is a Windows file time. It must fall within the last minute and be the same on
  // a second lookup.
  Assert.InRange(DateTime.FromFileTimeUtc(long.Parse((string)i["start"])),DateTime.UtcNow.AddMinutes(-1),DateTime.UtcNow);Assert.Equal((string)i["start"],(string)Identity(s.Id)["start"]);}finally{s.Kill();}
  Fails("NATIVE_ADAPTER_FAILED",Run("identity","999999999"));}
 /// <summary>
 /// Retries focus up to 50 times, 100 ms apart, while the xclock window appears.
 /// </summary>
 [Fact]public void FocusAndCloseWindow(){using var x=Process.Start("xclock");using var s=Process.Start("sleep","30");try{var n=Named(x);var r=Run(["focus",..n]);for(int i=0;i<50&&r.code!=0;i++){Thread.Sleep(100);r=Run(["focus",..n]);}
  Prints(0,"{\"ok\":true,\"count\":1}",r);Prints(0,"{\"ok\":true,\"count\":1}",Run(["close-window",..n]));Assert.True(x.WaitForExit(5000));
  // sleep has no window, so focus exits with 2 and a count of 0. A start of "1" no longer matches
  // the real process.
  n=Named(s);Prints(2,"{\"ok\":false,\"count\":0}",Run(["focus",..n]));Fails("PROCESS_IDENTITY_FAILED",Run("focus",n[0],"1",n[2]));}finally{s.Kill();if(!x.HasExited)x.Kill();}}
 [Fact]public void ServeChecksItsParent(){int me=Environment.ProcessId;var i=Identity(me);string pipe=Pipe();
  // A closed standard input races the receiver's failure under Mono: exactly one closed line must come out, before the exit.
  for(int k=0;k<10;k++)using(var p=Start("serve",Pipe(),"--parent-pid="+me,"--parent-start="+i["start"],"--parent-path="+i["path"])){p.StandardInput.Close();var o=p.StandardOutput.ReadToEnd().Split('\n',StringSplitOptions.RemoveEmptyEntries).Select(l=>JsonNode.Parse(l)).ToArray();Assert.True(p.WaitForExit(10000));
   Assert.Equal(["ready","closed"],o.Select(l=>(string)l["type"]));Assert.Equal(me,(int)o[0]["parent"]["pid"]);Assert.Equal(me,(int)o[0]["process"]["parentPid"]);}
  // Here the pid is the test's own but the start time is wrong, and in the next case a live
  // process is not the host's parent.
  Fails("PROCESS_IDENTITY_FAILED",Run("serve",pipe,"--parent-pid="+me,"--parent-start=1","--parent-path="+i["path"]));
  using var s=Process.Start("sleep","30");try{var n=Named(s);Fails("PROCESS_IDENTITY_FAILED",Run("serve",pipe,"--parent-pid="+n[0],"--parent-start="+n[1],"--parent-path="+n[2]));}finally{s.Kill();}}
}
