/* Stand-in for the Windows API (kernel32, ntdll, advapi32, user32) that NativeHost.cs calls, for Mono
   on Linux: processes are read from /proc, windows are X11 windows, a named pipe is a Unix socket. */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>
/* A process handle under Mono points to its handle record; for a process (type 4) the data behind
   specific begins with the pid. */
struct rec{int type;unsigned ref;int signalled,in_use;pthread_mutex_t m;pthread_cond_t c;void *specific;};
struct sa{int n;void *sd;int inherit;};
static pid_t pid_of(void *h){struct rec *r=h;return r&&r->type==4&&r->specific?*(pid_t*)r->specific:-1;}
static int stat_of(pid_t pid,int *ppid,unsigned long long *start){char b[1024],*s;FILE *f;snprintf(b,sizeof b,"/proc/%d/stat",pid);if(!(f=fopen(b,"r")))return 0;s=fgets(b,sizeof b,f);fclose(f);if(!s||!(s=strrchr(b,')')))return 0;return sscanf(s+2,"%*c %d %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %llu",ppid,start)==2;}
static long conv(const char *to,const char *from,char *in,size_t n,char *out,size_t o){iconv_t cd=iconv_open(to,from);char *p=out;size_t r=iconv(cd,&in,&n,&p,&o);iconv_close(cd);return r==(size_t)-1?-1:p-out;}
/* Creation time as a FILETIME: 100 ns units since 1601, from the boot time and the start in clock ticks. */
int GetProcessTimes(void *h,unsigned *c,unsigned *e,unsigned *k,unsigned *u){char l[256];int pp;unsigned long long s,t=0;FILE *f=fopen("/proc/stat","r");if(!f)return 0;while(fgets(l,sizeof l,f)&&sscanf(l,"btime %llu",&t)!=1);fclose(f);if(!t||!stat_of(pid_of(h),&pp,&s))return 0;t=116444736000000000ULL+t*10000000ULL+s*10000000ULL/sysconf(_SC_CLK_TCK);c[0]=(unsigned)t;c[1]=(unsigned)(t>>32);return 1;}
int QueryFullProcessImageName(void *h,int flags,char *name,int *size){char p[64],b[4096];ssize_t n;long r;snprintf(p,sizeof p,"/proc/%d/exe",pid_of(h));if(*size<1||(n=readlink(p,b,sizeof b))<0||n==sizeof b||(r=conv("UTF-16LE","UTF-8",b,n,name,(*size-1)*2))<0)return 0;name[r]=name[r+1]=0;*size=r/2;return 1;}
int NtQueryInformationProcess(void *h,int cls,void **info,int size,int *read){int pp;unsigned long long s;if(cls||!stat_of(pid_of(h),&pp,&s))return -1;info[5]=(void*)(intptr_t)pp;*read=size;return 0;}
/* Class 28, the logon SID S-1-5-5-uid-session as TOKEN_GROUPS; the token that Mono passes is the uid. */
int GetTokenInformation(void *token,int cls,unsigned char *b,int len,int *need){int o=3*sizeof(void*);unsigned sub[3]={5,(unsigned)(uintptr_t)token,(unsigned)getsid(0)};*need=o+20;if(cls!=28||len<*need)return 0;memset(b,0,o+8);*(unsigned*)b=1;*(void**)(b+sizeof(void*))=b+o;b[o]=1;b[o+1]=3;b[o+7]=5;memcpy(b+o+8,sub,12);return 1;}
/* The descriptor is kept in its string form; CreateNamedPipe reads only that there is one. */
int ConvertStringSecurityDescriptorToSecurityDescriptor(unsigned short *s,unsigned rev,void **sd,unsigned *size){size_t n=0;while(s[n++]);if(!(*sd=malloc(n*2)))return 0;memcpy(*sd,s,n*2);*size=n*2;return 1;}
void *LocalFree(void *p){free(p);return NULL;}
/* \\.\pipe\NAME listens at /tmp/NAME; with a descriptor only its owner may open it. */
intptr_t CreateNamedPipe(unsigned short *name,unsigned open,unsigned mode,unsigned max,unsigned out,unsigned in,unsigned t,struct sa *sa){struct sockaddr_un a={AF_UNIX};char b[256];size_t n=0;long r;int s;while(name[n])n++;if((r=conv("UTF-8","UTF-16LE",(char*)name,n*2,b,sizeof b-1))<0)return -1;b[r]=0;if(strncmp(b,"\\\\.\\pipe\\",9)||snprintf(a.sun_path,sizeof a.sun_path,"/tmp/%s",b+9)>=(int)sizeof a.sun_path||(s=socket(AF_UNIX,SOCK_STREAM,0))<0)return -1;if(bind(s,(struct sockaddr*)&a,sizeof a)||(sa&&sa->sd&&chmod(a.sun_path,0600))||listen(s,max)){close(s);return -1;}return s;}
static Display *d;
static int ignore(Display *x,XErrorEvent *e){return 0;}
static Display *dpy(void){if(!d&&(d=XOpenDisplay(NULL)))XSetErrorHandler(ignore);return d;}
int EnumWindows(int (*f)(void*,void*),void *arg){Window r,p,*c=NULL;unsigned n,i;if(!dpy()||!XQueryTree(d,DefaultRootWindow(d),&r,&p,&c,&n))return 0;for(i=0;i<n&&f((void*)c[i],arg);i++);if(c)XFree(c);return 1;}
unsigned GetWindowThreadProcessId(void *h,unsigned *pid){Atom t;int f;unsigned long n,a;unsigned char *v=NULL;*pid=0;if(dpy()&&XGetWindowProperty(d,(Window)h,XInternAtom(d,"_NET_WM_PID",False),0,1,False,XA_CARDINAL,&t,&f,&n,&a,&v)==Success&&v&&n)*pid=(unsigned)*(long*)v;if(v)XFree(v);return *pid;}
int IsWindowVisible(void *h){XWindowAttributes w;return dpy()&&XGetWindowAttributes(d,(Window)h,&w)&&w.map_state==IsViewable;}
int ShowWindow(void *h,int cmd){int v=IsWindowVisible(h);if(d&&cmd==9){XMapRaised(d,(Window)h);XFlush(d);}return v;}
int SetForegroundWindow(void *h){if(!dpy())return 0;XRaiseWindow(d,(Window)h);XSetInputFocus(d,(Window)h,RevertToParent,CurrentTime);XFlush(d);return 1;}
/* 0x10, WM_CLOSE, is X's close request: WM_PROTOCOLS carrying WM_DELETE_WINDOW. */
int PostMessage(void *h,unsigned m,void *w,void *l){XEvent e={0};if(m!=0x10||!dpy())return 0;e.xclient.type=ClientMessage;e.xclient.window=(Window)h;e.xclient.message_type=XInternAtom(d,"WM_PROTOCOLS",False);e.xclient.format=32;e.xclient.data.l[0]=XInternAtom(d,"WM_DELETE_WINDOW",False);e.xclient.data.l[1]=CurrentTime;if(!XSendEvent(d,(Window)h,False,NoEventMask,&e))return 0;XFlush(d);return 1;}
