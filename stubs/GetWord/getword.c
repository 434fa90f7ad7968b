/* Stand-in for GetWord.dll, the vendor's licensed text-capture library, which is not in this
 * repository. Built as libGetWord.so beside GetWordProxy.exe so that Mono finds it. It answers as
 * the library does without a licence: it captures no text and every capture call fails. */
#include <stddef.h>

typedef unsigned short *BSTR;
typedef int (*NotifyCallBack)(int wParam, int lParam);

void SetLicenseID(BSTR license) { (void)license; }
void SetNotifyWnd(int hWnd) { (void)hWnd; }
void UnSetNotifyWnd(int hWnd) { (void)hWnd; }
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

int GetString2(int x, int y, BSTR *str, int *cursorPos, int *left, int *top, int *right, int *bottom)
{
    *left = *top = *right = *bottom = 0;
    return GetString(x, y, str, cursorPos);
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

int GetPointStringPairs(int x, int y, BSTR *str, BSTR *rectList)
{
    return GetRectStringPairs(0, x, y, x, y, str, rectList);
}

int FreePairs(BSTR *str, BSTR *rectList) { *str = NULL; *rectList = NULL; return 1; }

int GetPairItem(int totalCount, BSTR *str, BSTR *rectList, int index, BSTR *substr, int *substrLen,
                int *left, int *top, int *right, int *bottom)
{
    (void)totalCount; (void)str; (void)rectList; (void)index;
    *substr = NULL; *substrLen = 0;
    *left = *top = *right = *bottom = 0;
    return 0;
}

int GetHighlightText(int hWnd, BSTR *str) { (void)hWnd; *str = NULL; return 0; }
int GetHighlightText2(int x, int y, BSTR *str) { (void)x; (void)y; *str = NULL; return 0; }

int SetCaptureReadyCallback(NotifyCallBack callback) { (void)callback; return 0; }
int RemoveCaptureReadyCallback(NotifyCallBack callback) { (void)callback; return 0; }
int SetHighlightReadyCallback(NotifyCallBack callback) { (void)callback; return 0; }
int RemoveHighlightReadyCallback(NotifyCallBack callback) { (void)callback; return 0; }
int SetMouseMonitorCallback(NotifyCallBack callback) { (void)callback; return 0; }
int RemoveMouseMonitorCallback(NotifyCallBack callback) { (void)callback; return 0; }
