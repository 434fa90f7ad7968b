/*
 * Holds two strings given at construction and exposes them through getter-only properties, so
 * nothing in this class changes them afterwards.
 */
namespace UiDetection
{
    class ContextInfo
    {
        private string _szCvHandle;
        private string _szOptParams;
        public ContextInfo(string szCvHandle, string szOptParams)
        {
            _szCvHandle = szCvHandle;
            _szOptParams = szOptParams;
        }
        public string szCvHandle { get { return _szCvHandle; } }
        public string szOptParams { get { return _szOptParams; } }
    }
}
