/* RdaSessionManagerWin32: the native helper of the RDA Session Manager service.
   Starts a command in the active console session, on the secure desktop as SYSTEM or on
   the desktop of the logged-on user, and names the account that owns a process.
   The service marshals its strings as CharSet.Auto: build for Windows with UNICODE and
   _UNICODE defined, and link with advapi32 and wtsapi32. */
#include <windows.h>
#include <wtsapi32.h>

/*  Copies a string into memory that the caller frees with LocalFree */
static LPTSTR CopyToLocal(LPCTSTR text)
{
    LPTSTR copy = (LPTSTR)LocalAlloc(LPTR, (lstrlen(text) + 1) * sizeof(TCHAR));
    if (copy != NULL)
    {
        lstrcpy(copy, text);
    }
    return copy;
}

/*  Starts pCommand with the command line pArgs in the active console session:
    as SYSTEM on winsta0\winlogon, or as the logged-on user on winsta0\default.
    Returns the new process id, -1 on failure. */
__declspec(dllexport) INT32 WINAPI ExecuteCommand(BOOL secureDesktop, LPCTSTR pCommand, LPCTSTR pArgs)
{
    DWORD sessionId = WTSGetActiveConsoleSessionId();
    HANDLE hToken = NULL;
    HANDLE hPrimaryToken = NULL;
    LPTSTR pCommandLine = NULL;
    STARTUPINFO si;
    PROCESS_INFORMATION pi;
    INT32 pid = -1;
    BOOL haveToken;

    if (secureDesktop)
    {
        haveToken = OpenProcessToken(GetCurrentProcess(), TOKEN_DUPLICATE, &hToken);
    }
    else
    {
        haveToken = WTSQueryUserToken(sessionId, &hToken);
    }
    if (!haveToken)
    {
        return -1;
    }

    if (DuplicateTokenEx(hToken, MAXIMUM_ALLOWED, NULL, SecurityImpersonation, TokenPrimary, &hPrimaryToken)
        && (!secureDesktop || SetTokenInformation(hPrimaryToken, TokenSessionId, &sessionId, sizeof(sessionId)))
        && (pCommandLine = CopyToLocal(pArgs)) != NULL)
    {
        ZeroMemory(&si, sizeof(si));
        si.cb = sizeof(si);
        si.lpDesktop = secureDesktop ? TEXT("winsta0\\winlogon") : TEXT("winsta0\\default");
        if (CreateProcessAsUser(hPrimaryToken, pCommand, pCommandLine, NULL, NULL, FALSE,
                                NORMAL_PRIORITY_CLASS | CREATE_NEW_CONSOLE, NULL, NULL, &si, &pi))
        {
            pid = (INT32)pi.dwProcessId;
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
        }
    }

    if (pCommandLine != NULL)
    {
        LocalFree(pCommandLine);
    }
    if (hPrimaryToken != NULL)
    {
        CloseHandle(hPrimaryToken);
    }
    CloseHandle(hToken);
    return pid;
}

/*  Gets the account name and domain that own the process PID, each in memory that
    the caller frees with LocalFree. Returns -1 on failure. */
__declspec(dllexport) INT32 WINAPI GetProcessNameAndDomainByPID(int PID, LPTSTR *ptrName, LPTSTR *ptrDomain)
{
    HANDLE hProcess;
    HANDLE hToken = NULL;
    DWORD_PTR tokenUser[64];
    DWORD length;
    TCHAR name[MAX_PATH];
    TCHAR domain[MAX_PATH];
    DWORD nameLength = MAX_PATH;
    DWORD domainLength = MAX_PATH;
    SID_NAME_USE sidUse;
    INT32 result = -1;

    hProcess = OpenProcess(PROCESS_QUERY_INFORMATION, FALSE, (DWORD)PID);
    if (hProcess == NULL)
    {
        return -1;
    }

    if (OpenProcessToken(hProcess, TOKEN_QUERY, &hToken)
        && GetTokenInformation(hToken, TokenUser, tokenUser, sizeof(tokenUser), &length)
        && LookupAccountSid(NULL, ((PTOKEN_USER)tokenUser)->User.Sid, name, &nameLength, domain, &domainLength, &sidUse))
    {
        *ptrName = CopyToLocal(name);
        *ptrDomain = CopyToLocal(domain);
        result = 0;
    }

    if (hToken != NULL)
    {
        CloseHandle(hToken);
    }
    CloseHandle(hProcess);
    return result;
}
