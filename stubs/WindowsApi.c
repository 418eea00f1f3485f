/* Stand-in for the Windows API on Linux and Mono, built into libWindowsApi.so beside
   RdaSessionManager.exe. Windows itself is not rebuilt: this holds only the Kernel32,
   Advapi32, WtsApi32 and Sas calls that the service and RdaSessionManagerWin32 make,
   done with this machine's accounts and processes. The console session is 0, the session
   Mono gives every process; the user logged on at it is the account named by the
   environment variable WTS_CONSOLE_USER, and no one when it is unset. */
#define _GNU_SOURCE
#include <windows.h>
#include <errno.h>
#include <fcntl.h>
#include <grp.h>
#include <pthread.h>
#include <pwd.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <unistd.h>

#define MAX_HANDLES 1024
#define MAX_ARGS 64
#define MAX_GROUPS 256

/*  A handle is a small index into this table: a process or thread (pid), or a token
    (user id and session). Index 0 is never used. */
static struct { BOOL used; pid_t pid; uid_t uid; DWORD session; } handles[MAX_HANDLES];
static pthread_mutex_t handlesLock = PTHREAD_MUTEX_INITIALIZER;

static HANDLE NewHandle(pid_t pid, uid_t uid, DWORD session)
{
    HANDLE handle = NULL;
    pthread_mutex_lock(&handlesLock);
    for (intptr_t i = 1; i < MAX_HANDLES && handle == NULL; i++)
    {
        if (!handles[i].used)
        {
            handles[i].used = TRUE;
            handles[i].pid = pid;
            handles[i].uid = uid;
            handles[i].session = session;
            handle = (HANDLE)i;
        }
    }
    pthread_mutex_unlock(&handlesLock);
    return handle;
}

static int HandleIndex(HANDLE handle)
{
    intptr_t i = (intptr_t)handle;
    return i > 0 && i < MAX_HANDLES && handles[i].used ? (int)i : 0;
}

DWORD WTSGetActiveConsoleSessionId(void)
{
    return 0;
}

BOOL WTSQueryUserToken(ULONG SessionId, PHANDLE phToken)
{
    const char *user = getenv("WTS_CONSOLE_USER");
    struct passwd *account = user != NULL && *user != '\0' ? getpwnam(user) : NULL;
    *phToken = account != NULL ? NewHandle(0, account->pw_uid, SessionId) : NULL;
    return *phToken != NULL;
}

void SendSAS(BOOL AsUser)
{
    fprintf(stderr, "SendSAS(%s): secure attention sequence sent to the console session\n", AsUser ? "TRUE" : "FALSE");
}

HLOCAL LocalAlloc(UINT uFlags, SIZE_T uBytes)
{
    return calloc(1, uBytes);
}

HLOCAL LocalFree(HLOCAL hMem)
{
    free(hMem);
    return NULL;
}

BOOL CloseHandle(HANDLE hObject)
{
    int i = HandleIndex(hObject);
    handles[i].used = FALSE;
    return i != 0;
}

HANDLE GetCurrentProcess(void)
{
    return (HANDLE)-1;
}

HANDLE OpenProcess(DWORD dwDesiredAccess, BOOL bInheritHandle, DWORD dwProcessId)
{
    return kill((pid_t)dwProcessId, 0) == 0 ? NewHandle((pid_t)dwProcessId, 0, 0) : NULL;
}

/*  The token of a process holds its effective user id, from /proc/PID/status */
BOOL OpenProcessToken(HANDLE ProcessHandle, DWORD DesiredAccess, PHANDLE TokenHandle)
{
    int i = HandleIndex(ProcessHandle);
    pid_t pid = ProcessHandle == GetCurrentProcess() ? getpid() : handles[i].pid;
    char path[64];
    char line[256];
    unsigned int uid;
    FILE *status;

    *TokenHandle = NULL;
    snprintf(path, sizeof(path), "/proc/%d/status", (int)pid);
    if ((i == 0 && pid != getpid()) || (status = fopen(path, "r")) == NULL)
    {
        return FALSE;
    }
    while (*TokenHandle == NULL && fgets(line, sizeof(line), status) != NULL)
    {
        if (sscanf(line, "Uid: %*u %u", &uid) == 1)
        {
            *TokenHandle = NewHandle(0, (uid_t)uid, WTSGetActiveConsoleSessionId());
        }
    }
    fclose(status);
    return *TokenHandle != NULL;
}

BOOL DuplicateTokenEx(HANDLE hExistingToken, DWORD dwDesiredAccess, LPSECURITY_ATTRIBUTES lpTokenAttributes,
                      SECURITY_IMPERSONATION_LEVEL ImpersonationLevel, TOKEN_TYPE TokenType, PHANDLE phNewToken)
{
    int i = HandleIndex(hExistingToken);
    *phNewToken = i != 0 ? NewHandle(0, handles[i].uid, handles[i].session) : NULL;
    return *phNewToken != NULL;
}

BOOL SetTokenInformation(HANDLE TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass,
                         LPVOID TokenInformation, DWORD TokenInformationLength)
{
    int i = HandleIndex(TokenHandle);
    if (i == 0 || TokenInformationClass != TokenSessionId || TokenInformationLength < sizeof(DWORD))
    {
        return FALSE;
    }
    handles[i].session = *(DWORD *)TokenInformation;
    return TRUE;
}

/*  TokenUser: a TOKEN_USER whose SID, just after it in the buffer, holds the user id */
BOOL GetTokenInformation(HANDLE TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass,
                         LPVOID TokenInformation, DWORD TokenInformationLength, PDWORD ReturnLength)
{
    int i = HandleIndex(TokenHandle);
    PTOKEN_USER tokenUser = (PTOKEN_USER)TokenInformation;
    *ReturnLength = sizeof(TOKEN_USER) + sizeof(uid_t);
    if (i == 0 || TokenInformationClass != TokenUser || TokenInformationLength < *ReturnLength)
    {
        return FALSE;
    }
    tokenUser->User.Sid = tokenUser + 1;
    tokenUser->User.Attributes = 0;
    *(uid_t *)tokenUser->User.Sid = handles[i].uid;
    return TRUE;
}

/*  User id 0 is SYSTEM in NT AUTHORITY; any other is its user name in the domain named by the host name */
BOOL LookupAccountSid(LPCTSTR lpSystemName, PSID Sid, LPTSTR Name, LPDWORD cchName,
                      LPTSTR ReferencedDomainName, LPDWORD cchReferencedDomainName, PSID_NAME_USE peUse)
{
    uid_t uid = *(uid_t *)Sid;
    struct passwd *account = getpwuid(uid);
    char host[256];
    const char *accountName = uid == 0 ? "SYSTEM" : account != NULL ? account->pw_name : NULL;
    const char *domainName = uid == 0 ? "NT AUTHORITY" : host;

    if (accountName == NULL || gethostname(host, sizeof(host)) != 0)
    {
        return FALSE;
    }
    if (strlen(accountName) >= *cchName || strlen(domainName) >= *cchReferencedDomainName)
    {
        *cchName = strlen(accountName) + 1;
        *cchReferencedDomainName = strlen(domainName) + 1;
        return FALSE;
    }
    *cchName = strlen(strcpy(Name, accountName));
    *cchReferencedDomainName = strlen(strcpy(ReferencedDomainName, domainName));
    *peUse = uid == 0 ? SidTypeWellKnownGroup : SidTypeUser;
    return TRUE;
}

/*  Splits a command line in place into arguments, at blanks outside double quotes */
static void SplitCommandLine(char *line, char **argv)
{
    int argc = 0;
    while (argc < MAX_ARGS - 1)
    {
        char *out = line;
        BOOL quoted = FALSE;
        line += strspn(line, " \t");
        if (*line == '\0')
        {
            break;
        }
        argv[argc++] = out = line;
        for (; *line != '\0' && (quoted || (*line != ' ' && *line != '\t')); line++)
        {
            if (*line == '"')
            {
                quoted = !quoted;
            }
            else
            {
                *out++ = *line;
            }
        }
        if (*line != '\0')
        {
            line++;
        }
        *out = '\0';
    }
    argv[argc] = NULL;
}

/*  Waits for a started process, so that it does not linger as a zombie once it exits */
static void *ReapProcess(void *pid)
{
    waitpid((pid_t)(intptr_t)pid, NULL, 0);
    return NULL;
}

/*  Runs lpApplicationName, with the arguments of lpCommandLine, as the token's user.
    Returns once the program is running, or has failed to start. */
BOOL CreateProcessAsUser(HANDLE hToken, LPCTSTR lpApplicationName, LPTSTR lpCommandLine,
                         LPSECURITY_ATTRIBUTES lpProcessAttributes, LPSECURITY_ATTRIBUTES lpThreadAttributes,
                         BOOL bInheritHandles, DWORD dwCreationFlags, LPVOID lpEnvironment,
                         LPCTSTR lpCurrentDirectory, LPSTARTUPINFO lpStartupInfo,
                         LPPROCESS_INFORMATION lpProcessInformation)
{
    int i = HandleIndex(hToken);
    struct passwd *account = i != 0 ? getpwuid(handles[i].uid) : NULL;
    gid_t groups[MAX_GROUPS];
    int groupCount = MAX_GROUPS;
    char *argv[MAX_ARGS];
    int execFailed[2];
    int error = 0;
    pthread_t reaper;
    pid_t pid;

    if (account == NULL || getgrouplist(account->pw_name, account->pw_gid, groups, &groupCount) < 0
        || pipe2(execFailed, O_CLOEXEC) != 0)
    {
        return FALSE;
    }
    SplitCommandLine(lpCommandLine, argv);
    pid = fork();
    if (pid == 0)
    {
        sigset_t none;
        sigemptyset(&none);
        sigprocmask(SIG_SETMASK, &none, NULL);
        for (int sig = 1; sig < NSIG; sig++)
        {
            signal(sig, SIG_DFL);   /* the new program starts without the runtime's signal handling */
        }
        if (account->pw_uid == geteuid()
            || (setgroups(groupCount, groups) == 0 && setgid(account->pw_gid) == 0 && setuid(account->pw_uid) == 0))
        {
            execv(lpApplicationName, argv);
        }
        error = errno;
        write(execFailed[1], &error, sizeof(error));
        _exit(127);
    }
    close(execFailed[1]);
    if (pid > 0 && read(execFailed[0], &error, sizeof(error)) > 0)
    {
        waitpid(pid, NULL, 0);
        pid = -1;
    }
    close(execFailed[0]);
    if (pid < 0)
    {
        return FALSE;
    }
    pthread_create(&reaper, NULL, ReapProcess, (void *)(intptr_t)pid);
    pthread_detach(reaper);
    lpProcessInformation->hProcess = NewHandle(pid, account->pw_uid, handles[i].session);
    lpProcessInformation->hThread = NewHandle(pid, account->pw_uid, handles[i].session);
    lpProcessInformation->dwProcessId = (DWORD)pid;
    return TRUE;
}
