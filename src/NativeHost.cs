/*
 * Runs as a helper that a parent process drives through standard input and output, with one JSON
 * object per line. In serve mode it creates a single-instance named pipe whose DACL grants access
 * only to SYSTEM and the caller's logon SID. It then waits for the parent's "expect" message
 * naming a root process, and accepts one client that must be that root or its direct child running
 * from the expected path. Client frames go to stdout as base64 "frame" lines, and "send" lines are
 * written to the pipe. The receiver thread, the watcher thread and the input loop all end the
 * session through Fail, which emits a single "closed" line. The other modes print one process
 * identity, or focus or close the windows of a verified process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;
public class NativeHost{
 /// <summary>
 /// Returns the raw handle as a SafePipeHandle so that it can be wrapped by NamedPipeServerStream
 /// once creation succeeds.
 /// </summary>
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern SafePipeHandle CreateNamedPipe(string name,uint open,uint mode,uint max,uint output,uint input,uint timeout,ref SA security);
 [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string s,uint rev,out IntPtr sd,out uint size);
 [DllImport("kernel32.dll")]static extern IntPtr LocalFree(IntPtr p);
 [DllImport("kernel32.dll",SetLastError=true)]static extern bool GetNamedPipeClientProcessId(SafePipeHandle handle,out uint pid);
 [DllImport("kernel32.dll",SetLastError=true)]static extern bool GetNamedPipeServerProcessId(SafePipeHandle handle,out uint pid);
 [DllImport("kernel32.dll",SetLastError=true)]static extern bool GetProcessTimes(IntPtr p,out FT creation,out FT exit,out FT kernel,out FT user);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool QueryFullProcessImageName(IntPtr p,int flags,StringBuilder name,ref int size);
 [DllImport("ntdll.dll")]static extern int NtQueryInformationProcess(IntPtr p,int cls,ref PBI info,int size,out int read);
 delegate bool EnumProc(IntPtr window,IntPtr arg);
 [DllImport("user32.dll")]static extern bool EnumWindows(EnumProc f,IntPtr arg);
 [DllImport("user32.dll")]static extern uint GetWindowThreadProcessId(IntPtr h,out uint p);
 [DllImport("user32.dll")]static extern bool ShowWindow(IntPtr h,int cmd);
 [DllImport("user32.dll")]static extern bool SetForegroundWindow(IntPtr h);
 [DllImport("user32.dll")]static extern bool PostMessage(IntPtr h,uint m,IntPtr w,IntPtr l);
 [DllImport("user32.dll")]static extern bool IsWindowVisible(IntPtr h);
 [DllImport("advapi32.dll",SetLastError=true)]static extern bool GetTokenInformation(IntPtr token,int cls,IntPtr data,int length,out int needed);
 /// <summary>
 /// Shared between Main, Receiver and Watch: ended is volatile because all three loops poll it.
 /// rootReady keeps Receiver from checking its client until Main has set root and expectedPath.
 /// outputLock keeps each stdout line whole, and pipeLock serializes writes to the pipe.
 /// </summary>
 static JavaScriptSerializer json=new JavaScriptSerializer();static object outputLock=new object();static NamedPipeServerStream pipe;static Process parent,root,peer;static object pipeLock=new object();static volatile bool ended;static ManualResetEvent rootReady=new ManualResetEvent(false);static string expectedPath;
 /// <summary>
 /// FT holds a FILETIME as low and high halves, and PBI lays out the six pointer-sized fields of
 /// the basic process information, the last being the parent id. SA mirrors SECURITY_ATTRIBUTES.
 /// </summary>
 struct FT{public uint lo,hi;}struct PBI{public IntPtr Reserved1,Peb,Reserved2a,Reserved2b,Pid,Parent;}struct SA{public int nLength;public IntPtr lpSecurityDescriptor;public bool bInheritHandle;}
 /// <summary>
 /// Asks the token for its logon SID group, first with a zero-length buffer to learn the size. It
 /// requires exactly one group, then reads that group's SID pointer past the count, which sits at
 /// offset 8 on 64-bit because of alignment. The result must have the S-1-5-5-x-y logon form, or
 /// the pipe is never created.
 /// </summary>
 static string LogonSid(){using(WindowsIdentity identity=WindowsIdentity.GetCurrent()){int n;GetTokenInformation(identity.Token,28,IntPtr.Zero,0,out n);if(n<=0)throw new Exception("DACL_FAILED");IntPtr buffer=Marshal.AllocHGlobal(n);try{if(!GetTokenInformation(identity.Token,28,buffer,n,out n)||Marshal.ReadInt32(buffer)!=1)throw new Exception("DACL_FAILED");IntPtr sid=Marshal.ReadIntPtr(buffer,IntPtr.Size==8?8:4);string value=new SecurityIdentifier(sid).Value;if(!Regex.IsMatch(value,"^S-1-5-5-[0-9]+-[0-9]+$"))throw new Exception("DACL_FAILED");return value;}finally{Marshal.FreeHGlobal(buffer);}}}
 /// <summary>
 /// Joins the FILETIME halves into one 64-bit decimal string. For example, hi=1 and lo=2 give
 /// "4294967298". Comparing this string detects a process id that now belongs to a newer process.
 /// </summary>
 static string Creation(Process p){FT c,e,k,u;if(!GetProcessTimes(p.Handle,out c,out e,out k,out u))throw new Exception("PROCESS_IDENTITY_FAILED");return(((ulong)c.hi<<32)|c.lo).ToString(CultureInfo.InvariantCulture);}
 /// <summary>
 /// size is passed in as the buffer capacity and comes back as the length written. The path is
 /// normalized with GetFullPath so that it compares consistently with caller-supplied paths.
 /// </summary>
 static string Image(Process p){int size=32768;StringBuilder value=new StringBuilder(size);if(!QueryFullProcessImageName(p.Handle,0,value,ref size))throw new Exception("PROCESS_IDENTITY_FAILED");return Path.GetFullPath(value.ToString());}
 /// <summary>
 /// Information class 0 fills PBI. Any nonzero NTSTATUS is treated as an identity failure rather
 /// than returning a stale parent id.
 /// </summary>
 static int Parent(Process p){PBI info=new PBI();int n;if(NtQueryInformationProcess(p.Handle,0,ref info,Marshal.SizeOf(typeof(PBI)),out n)!=0)throw new Exception("PROCESS_IDENTITY_FAILED");return (int)info.Parent;}
 static Dictionary<string,object> Identity(Process p){return new Dictionary<string,object>{{"pid",p.Id},{"start",Creation(p)},{"path",Image(p)},{"parentPid",Parent(p)}};}
 static void Emit(object o){lock(outputLock){Console.Out.WriteLine(json.Serialize(o));Console.Out.Flush();}}
 /// <summary>
 /// Only the first call has an effect, so the first reason reported wins. ended is set only once
 /// the closed line is out, so that Main cannot return before it. Setting rootReady
 /// releases a receiver still waiting for "expect".
 /// </summary>
 static void Fail(string reason){lock(outputLock){if(ended)return;try{if(pipe!=null)pipe.Dispose();}catch{}Emit(new{type="closed",reason=reason});ended=true;}rootReady.Set();}
 /// <summary>
 /// A process passes only if it is still running, was created at exactly the given start value, and
 /// its image path matches case-insensitively after both sides are normalized.
 /// </summary>
 static void Check(Process p,string start,string path){if(p.HasExited||Creation(p)!=start||!string.Equals(Image(p),Path.GetFullPath(path),StringComparison.OrdinalIgnoreCase))throw new Exception("PROCESS_IDENTITY_FAILED");}
 /// <summary>
 /// Stream.Read may return fewer bytes than asked, so this loops until the buffer is full. A zero
 /// read means the client closed mid-frame, and that is raised as end of stream.
 /// </summary>
 static void ReadAll(Stream s,byte[] b){int r=0;while(r<b.Length){int n=s.Read(b,r,b.Length-r);if(n==0)throw new EndOfStreamException();r+=n;}}
 /// <summary>
 /// Waits at most 5 seconds after a connection for the "expect" message. The client must run from
 /// expectedPath and be the root itself or a direct child of it. The start time is captured before
 /// the exit check, so it belongs to a live process. Each frame is a 4-byte host-order length of 1
 /// to 65536, followed by that many bytes. The peer is rechecked after every frame, and any error,
 /// including a disconnect, closes the session with CHANNEL_INVALID.
 /// </summary>
 static void Receiver(){try{pipe.WaitForConnection();if(!rootReady.WaitOne(5000)||ended)throw new Exception("CHANNEL_INVALID");uint peerId;if(!GetNamedPipeClientProcessId(pipe.SafePipeHandle,out peerId))throw new Exception("PROCESS_IDENTITY_FAILED");peer=Process.GetProcessById((int)peerId);string peerPath=Image(peer);if(!string.Equals(peerPath,expectedPath,StringComparison.OrdinalIgnoreCase)||(peer.Id!=root.Id&&Parent(peer)!=root.Id)||root.HasExited)throw new Exception("PROCESS_IDENTITY_FAILED");string peerStart=Creation(peer);if(peer.HasExited)throw new Exception("PROCESS_IDENTITY_FAILED");Emit(new{type="peer",process=Identity(peer),root=Identity(root)});while(!ended){byte[] header=new byte[4];ReadAll(pipe,header);uint n=BitConverter.ToUInt32(header,0);if(n<1||n>65536)throw new Exception("FRAME_INVALID");byte[] frame=new byte[n];ReadAll(pipe,frame);Emit(new{type="frame",data=Convert.ToBase64String(frame)});Check(peer,peerStart,expectedPath);}}catch{Fail("CHANNEL_INVALID");}}
 /// <summary>
 /// Polls every 100 ms. root and peer are checked only once they have been set, so the parent alone
 /// is watched until then.
 /// </summary>
 static void Watch(){try{while(!ended){if(parent.HasExited||(root!=null&&root.HasExited)||(peer!=null&&peer.HasExited)){Fail("HOST_GONE");break;}Thread.Sleep(100);}}catch{Fail("HOST_GONE");}}
 static string Get(Dictionary<string,string> args,string key){if(!args.ContainsKey(key))throw new Exception("ARG_INVALID");return args[key];}
 /// <summary>
 /// args carries the pid, the start value and the path, and the target must pass Check before any
 /// window is touched. Only visible top-level windows owned by that pid count. "focus" restores
 /// each one with show command 9 and brings it forward, and any other mode posts message 0x10 to
 /// it. The exit code is 2 when no window matched.
 /// </summary>
 static int Window(string mode,string[] args){Process p=Process.GetProcessById(int.Parse(args[1]));Check(p,args[2],args[3]);int count=0;EnumWindows(delegate(IntPtr h,IntPtr arg){uint pid;GetWindowThreadProcessId(h,out pid);if((int)pid==p.Id&&IsWindowVisible(h)){count++;if(mode=="focus"){ShowWindow(h,9);SetForegroundWindow(h);}else PostMessage(h,0x10,IntPtr.Zero,IntPtr.Zero);}return true;},IntPtr.Zero);Emit(new{ok=count>0,count=count});p.Dispose();return count>0?0:2;}

 /// <summary>
 /// The UTF-8 encodings throw on invalid bytes instead of substituting them. Serve options must be
 /// exactly four distinct key=value pairs with a non-empty key. The helper must be a direct child
 /// of the verified parent, and the security descriptor is freed right after the pipe call. Buffers
 /// of 65540 fit the largest frame plus its header. A "send" frame must carry its own header. For
 /// example, 7 bytes must begin with length 3. Unknown or malformed messages throw, and the catch
 /// emits an "error" line whose reason is the exception text only when that text is an uppercase
 /// code, and NATIVE_ADAPTER_FAILED otherwise.
 /// </summary>
 public static int Main(string[] args){try{Console.InputEncoding=new UTF8Encoding(false,true);Console.OutputEncoding=new UTF8Encoding(false,true);if(args.Length==2&&args[0]=="identity"){using(Process p=Process.GetProcessById(int.Parse(args[1])))Emit(Identity(p));return 0;}if(args.Length==4&&(args[0]=="focus"||args[0]=="close-window"))return Window(args[0],args);if(args.Length<2||args[0]!="serve")throw new Exception("ARG_INVALID");var options=new Dictionary<string,string>();for(int i=1;i<args.Length;i++){int pos=args[i].IndexOf('=');if(pos<1||options.ContainsKey(args[i].Substring(0,pos)))throw new Exception("ARG_INVALID");options.Add(args[i].Substring(0,pos),args[i].Substring(pos+1));}if(options.Count!=4)throw new Exception("ARG_INVALID");string name=Get(options,"--pipe");if(!Regex.IsMatch(name,"^shougong-land-[a-f0-9]{32}$"))throw new Exception("ARG_INVALID");parent=Process.GetProcessById(int.Parse(Get(options,"--parent-pid")));Check(parent,Get(options,"--parent-start"),Get(options,"--parent-path"));if(Parent(Process.GetCurrentProcess())!=parent.Id)throw new Exception("PROCESS_IDENTITY_FAILED");string sid=LogonSid();IntPtr sd;uint sdSize;if(!ConvertStringSecurityDescriptorToSecurityDescriptor("D:P(A;;GA;;;SY)(A;;GA;;;"+sid+")",1,out sd,out sdSize))throw new Exception("DACL_FAILED");SA sa;SafePipeHandle handle;try{sa=new SA{nLength=Marshal.SizeOf(typeof(SA)),lpSecurityDescriptor=sd,bInheritHandle=false};handle=CreateNamedPipe(@"\\.\pipe\"+name,0x40000000|0x00080000|0x00000003,8,1,65540,65540,0,ref sa);}finally{LocalFree(sd);}if(handle.IsInvalid)throw new Exception("PIPE_CREATE_FAILED");pipe=new NamedPipeServerStream(PipeDirection.InOut,true,false,handle);Emit(new{type="ready",process=Identity(Process.GetCurrentProcess()),parent=Identity(parent),remote_clients=true,single_client=true});var receiver=new Thread(Receiver);receiver.IsBackground=true;receiver.Start();var watcher=new Thread(Watch);watcher.IsBackground=true;watcher.Start();while(!ended){string line=Console.In.ReadLine();if(line==null){Fail("HOST_GONE");break;}if(line.Length>100000)throw new Exception("FRAME_INVALID");var m=json.Deserialize<Dictionary<string,object>>(line);string type=(string)m["type"];if(type=="expect"&&root==null&&m.Count==4){root=Process.GetProcessById(Convert.ToInt32(m["pid"]));expectedPath=Path.GetFullPath((string)m["path"]);Check(root,(string)m["start"],expectedPath);if(Parent(root)!=parent.Id)throw new Exception("PROCESS_IDENTITY_FAILED");rootReady.Set();}else if(type=="send"&&m.Count==2){byte[] frame=Convert.FromBase64String((string)m["data"]);if(frame.Length<5||frame.Length>65540||BitConverter.ToUInt32(frame,0)!=frame.Length-4)throw new Exception("FRAME_INVALID");lock(pipeLock){pipe.Write(frame,0,frame.Length);pipe.Flush();}}else if(type=="close"&&m.Count==1){Fail("HOST_GONE");break;}else throw new Exception("CHANNEL_INVALID");}if(pipe!=null)pipe.Dispose();if(peer!=null)peer.Dispose();if(root!=null)root.Dispose();if(parent!=null)parent.Dispose();return 0;}catch(Exception e){try{Emit(new{type="error",reason=Regex.IsMatch(e.Message,"^[A-Z_]{1,64}$")?e.Message:"NATIVE_ADAPTER_FAILED"});}catch{}return 1;}}
}
