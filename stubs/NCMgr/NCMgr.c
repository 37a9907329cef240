/*
 * NCMgr.dll stand-in: a stand-in for the maker's NCMgr.dll, written from the client's calls
 * (class NCMgr in 001_sekaivpn/src/mainwindow.xaml.cs, called by ConnectionWindow).
 *
 * - StartConnection, StopConnection, GetRASConnStatus, GetRASErrorCode: a plain stand-in for
 *   Windows' RAS dialer (IKEv2, L2TP, PPTP). No tunnel is dialed: the connection is only marked
 *   up or down and the client's events are signalled.
 * - StartOVPNConnection, StopOVPNConnection, GetOVPNErrMsg: start and stop the service
 *   SekaiVPNService (its OpenVPN engine) through the service control manager, for real.
 *
 * Build: x86_64-w64-mingw32-gcc -shared -o stubs/NCMgr/NCMgr.dll stubs/NCMgr/NCMgr.c -ladvapi32
 */
#include <windows.h>
#include <stdio.h>

#define NCMGR_API __declspec(dllexport)
#define SERVICE_NAME L"SekaiVPNService"

static HANDLE g_hRASConnEvent, g_hRASCloseEvent;
static volatile LONG g_rasUp;
static DWORD g_rasError;

static wchar_t g_ovpnErrMsg[512];
static volatile LONG g_ovpnStopping;

/* The client closes its handles after each wait: keep duplicates of our own. */
static HANDLE DupHandle(HANDLE h)
{
    HANDLE dup = NULL;
    if (!DuplicateHandle(GetCurrentProcess(), h, GetCurrentProcess(), &dup, 0, FALSE, DUPLICATE_SAME_ACCESS))
        return NULL;
    return dup;
}

static void SetHandle(HANDLE *slot, HANDLE h)
{
    if (*slot)
        CloseHandle(*slot);
    *slot = DupHandle(h);
}

NCMGR_API int __cdecl StartConnection(const wchar_t *server, const wchar_t *user, const wchar_t *pass,
                                      INT32 dwVpnStrategy, HANDLE hRASConnEvent, HANDLE hRASCloseEvent)
{
    SetHandle(&g_hRASConnEvent, hRASConnEvent);
    SetHandle(&g_hRASCloseEvent, hRASCloseEvent);
    if (!g_hRASConnEvent || !g_hRASCloseEvent)
    {
        g_rasError = GetLastError();
        return (int)g_rasError;
    }
    g_rasError = 0;
    InterlockedExchange(&g_rasUp, 1);
    SetEvent(g_hRASConnEvent);
    return 0;
}

NCMGR_API int __cdecl StopConnection(void)
{
    if (InterlockedExchange(&g_rasUp, 0) && g_hRASCloseEvent)
        SetEvent(g_hRASCloseEvent);
    return 0;
}

NCMGR_API int __cdecl GetRASConnStatus(void)
{
    return g_rasUp ? 1 : 0;
}

NCMGR_API DWORD __cdecl GetRASErrorCode(void)
{
    return g_rasError;
}

typedef struct
{
    HANDLE hConnEvent;
    HANDLE hCloseEvent;
} OVPN_WATCH;

static void SetOVPNErrMsg(const wchar_t *what, DWORD code)
{
    _snwprintf(g_ovpnErrMsg, ARRAYSIZE(g_ovpnErrMsg) - 1, L"%ls (error %lu)", what, code);
}

/* Starts the service, signals the connect event once it runs and the close event once it stops. */
static DWORD WINAPI WatchOVPNService(LPVOID param)
{
    OVPN_WATCH *watch = param;
    SC_HANDLE scm = OpenSCManagerW(NULL, NULL, SC_MANAGER_CONNECT);
    SC_HANDLE svc = scm ? OpenServiceW(scm, SERVICE_NAME, SERVICE_START | SERVICE_QUERY_STATUS) : NULL;
    SERVICE_STATUS status = {0};
    BOOL running = FALSE;

    if (!svc)
        SetOVPNErrMsg(L"SekaiVPNService could not be opened", GetLastError());
    else if (!StartServiceW(svc, 0, NULL) && GetLastError() != ERROR_SERVICE_ALREADY_RUNNING)
        SetOVPNErrMsg(L"SekaiVPNService could not be started", GetLastError());
    else
    {
        while (QueryServiceStatus(svc, &status) && status.dwCurrentState != SERVICE_STOPPED)
        {
            if (!running && status.dwCurrentState == SERVICE_RUNNING)
            {
                running = TRUE;
                SetEvent(watch->hConnEvent);
            }
            Sleep(500);
        }
        if (status.dwCurrentState != SERVICE_STOPPED)
            SetOVPNErrMsg(L"SekaiVPNService status could not be read", GetLastError());
        else if (!g_ovpnStopping)
            SetOVPNErrMsg(running ? L"SekaiVPNService stopped" : L"SekaiVPNService stopped while starting",
                          status.dwWin32ExitCode);
    }
    SetEvent(watch->hCloseEvent);

    if (svc)
        CloseServiceHandle(svc);
    if (scm)
        CloseServiceHandle(scm);
    CloseHandle(watch->hConnEvent);
    CloseHandle(watch->hCloseEvent);
    HeapFree(GetProcessHeap(), 0, watch);
    return 0;
}

NCMGR_API void __cdecl StartOVPNConnection(const wchar_t *server, const wchar_t *user, const wchar_t *pass,
                                           HANDLE hRASConnEvent, HANDLE hRASCloseEvent)
{
    OVPN_WATCH *watch = HeapAlloc(GetProcessHeap(), HEAP_ZERO_MEMORY, sizeof(OVPN_WATCH));
    HANDLE thread;

    g_ovpnErrMsg[0] = L'\0';
    InterlockedExchange(&g_ovpnStopping, 0);
    watch->hConnEvent = DupHandle(hRASConnEvent);
    watch->hCloseEvent = DupHandle(hRASCloseEvent);
    thread = CreateThread(NULL, 0, WatchOVPNService, watch, 0, NULL);
    if (thread)
        CloseHandle(thread);
}

NCMGR_API void __cdecl StopOVPNConnection(void)
{
    SC_HANDLE scm = OpenSCManagerW(NULL, NULL, SC_MANAGER_CONNECT);
    SC_HANDLE svc = scm ? OpenServiceW(scm, SERVICE_NAME, SERVICE_STOP) : NULL;
    SERVICE_STATUS status;

    InterlockedExchange(&g_ovpnStopping, 1);
    if (svc)
    {
        ControlService(svc, SERVICE_CONTROL_STOP, &status);
        CloseServiceHandle(svc);
    }
    if (scm)
        CloseServiceHandle(scm);
}

NCMGR_API void __cdecl GetOVPNErrMsg(wchar_t *lpszErrorString, int szBuff)
{
    if (lpszErrorString && szBuff > 0)
        lstrcpynW(lpszErrorString, g_ovpnErrMsg, szBuff);
}
