/* Stand-in for GetWord.dll, the vendor's licensed text-capture library, which is not in this
 * repository. Built as libGetWord.so beside GetWordProxy.exe so that Mono finds it. It answers as
 * the library does without a licence: it captures no text and every capture call fails. */
#include <stddef.h>

typedef unsigned short *BSTR;
typedef int (*NotifyCallBack)(int wParam, int lParam);

void SetLicenseID(BSTR license) { (void)license; }
void SetDelay(int milliseconds) { (void)milliseconds; }

int EnableCursorCapture(int enable) { (void)enable; return 0; }
int EnableHotkeyCapture(int enable, int modifiers, int key) { (void)enable; (void)modifiers; (void)key; return 0; }
int EnableHighlightCapture(int enable) { (void)enable; return 0; }

int GetString(int x, int y, BSTR *str, int *cursorPos)
{
    (void)x; (void)y;
    *str = NULL; *cursorPos = -1;
    return 0;
}

int FreeString(BSTR *str) { *str = NULL; return 1; }

int GetRectString(int hWnd, int left, int top, int right, int bottom, BSTR *str)
{
    (void)hWnd; (void)left; (void)top; (void)right; (void)bottom;
    *str = NULL;
    return 0;
}

int GetRectStringPairs(int hWnd, int left, int top, int right, int bottom, BSTR *str, BSTR *rectList)
{
    (void)hWnd; (void)left; (void)top; (void)right; (void)bottom;
    *str = NULL; *rectList = NULL;
    return 0;
}

int FreePairs(BSTR *str, BSTR *rectList) { *str = NULL; *rectList = NULL; return 1; }

int GetHighlightText2(int x, int y, BSTR *str) { (void)x; (void)y; *str = NULL; return 0; }

int SetCaptureReadyCallback(NotifyCallBack callback) { (void)callback; return 0; }
int RemoveCaptureReadyCallback(NotifyCallBack callback) { (void)callback; return 0; }
int SetHighlightReadyCallback(NotifyCallBack callback) { (void)callback; return 0; }
int RemoveHighlightReadyCallback(NotifyCallBack callback) { (void)callback; return 0; }
int SetMouseMonitorCallback(NotifyCallBack callback) { (void)callback; return 0; }
int RemoveMouseMonitorCallback(NotifyCallBack callback) { (void)callback; return 0; }
