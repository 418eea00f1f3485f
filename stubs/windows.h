/* Stand-in for the Windows SDK's windows.h on Linux: only the types, constants and
   declarations that RdaSessionManagerWin32.c uses, for the stand-in in WindowsApi.c. */
#ifndef WINDOWS_H_STAND_IN
#define WINDOWS_H_STAND_IN
#include <stdint.h>
#include <string.h>

#define WINAPI
#define __declspec(x) __attribute__((visibility("default")))
#define TRUE 1
#define FALSE 0
#define MAX_PATH 260
#define TEXT(s) s
#define ZeroMemory(p, n) memset((p), 0, (n))
#define lstrlen(s) ((int)strlen(s))
#define lstrcpy strcpy

#define LPTR 0x0040
#define PROCESS_QUERY_INFORMATION 0x0400
#define TOKEN_DUPLICATE 0x0002
#define TOKEN_QUERY 0x0008
#define MAXIMUM_ALLOWED 0x02000000
#define CREATE_NEW_CONSOLE 0x00000010
#define NORMAL_PRIORITY_CLASS 0x00000020

typedef int BOOL;
typedef unsigned char BYTE;
typedef uint32_t DWORD, *PDWORD, *LPDWORD;
typedef int32_t INT32;
typedef unsigned int UINT;
typedef unsigned long ULONG;
typedef uintptr_t DWORD_PTR;
typedef size_t SIZE_T;
typedef void *PVOID, *LPVOID, *HANDLE, **PHANDLE, *HLOCAL, *PSID, *LPSECURITY_ATTRIBUTES;
typedef char TCHAR, *LPTSTR;
typedef const char *LPCTSTR;

typedef enum { SecurityAnonymous, SecurityIdentification, SecurityImpersonation } SECURITY_IMPERSONATION_LEVEL;
typedef enum { TokenPrimary = 1 } TOKEN_TYPE;
typedef enum { TokenUser = 1, TokenSessionId = 12 } TOKEN_INFORMATION_CLASS;
typedef enum { SidTypeUser = 1, SidTypeWellKnownGroup = 5 } SID_NAME_USE, *PSID_NAME_USE;

typedef struct { PSID Sid; DWORD Attributes; } SID_AND_ATTRIBUTES;
typedef struct { SID_AND_ATTRIBUTES User; } TOKEN_USER, *PTOKEN_USER;
typedef struct { DWORD cb; LPTSTR lpDesktop; } STARTUPINFO, *LPSTARTUPINFO;
typedef struct { HANDLE hProcess; HANDLE hThread; DWORD dwProcessId; } PROCESS_INFORMATION, *LPPROCESS_INFORMATION;

DWORD WTSGetActiveConsoleSessionId(void);
HLOCAL LocalAlloc(UINT uFlags, SIZE_T uBytes);
HLOCAL LocalFree(HLOCAL hMem);
BOOL CloseHandle(HANDLE hObject);
HANDLE GetCurrentProcess(void);
HANDLE OpenProcess(DWORD dwDesiredAccess, BOOL bInheritHandle, DWORD dwProcessId);
BOOL OpenProcessToken(HANDLE ProcessHandle, DWORD DesiredAccess, PHANDLE TokenHandle);
BOOL DuplicateTokenEx(HANDLE hExistingToken, DWORD dwDesiredAccess, LPSECURITY_ATTRIBUTES lpTokenAttributes,
                      SECURITY_IMPERSONATION_LEVEL ImpersonationLevel, TOKEN_TYPE TokenType, PHANDLE phNewToken);
BOOL SetTokenInformation(HANDLE TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass,
                         LPVOID TokenInformation, DWORD TokenInformationLength);
BOOL GetTokenInformation(HANDLE TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass,
                         LPVOID TokenInformation, DWORD TokenInformationLength, PDWORD ReturnLength);
BOOL LookupAccountSid(LPCTSTR lpSystemName, PSID Sid, LPTSTR Name, LPDWORD cchName,
                      LPTSTR ReferencedDomainName, LPDWORD cchReferencedDomainName, PSID_NAME_USE peUse);
BOOL CreateProcessAsUser(HANDLE hToken, LPCTSTR lpApplicationName, LPTSTR lpCommandLine,
                         LPSECURITY_ATTRIBUTES lpProcessAttributes, LPSECURITY_ATTRIBUTES lpThreadAttributes,
                         BOOL bInheritHandles, DWORD dwCreationFlags, LPVOID lpEnvironment,
                         LPCTSTR lpCurrentDirectory, LPSTARTUPINFO lpStartupInfo,
                         LPPROCESS_INFORMATION lpProcessInformation);
#endif
