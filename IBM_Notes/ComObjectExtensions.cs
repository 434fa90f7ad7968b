using System;
using System.Runtime.InteropServices;

namespace IBM_Notes
{
    public static class ComObjectExtensions
    {
        /// <summary>
        /// For a using block: the COM object is released when the block ends. A null object gives
        /// a Dispose that does nothing.
        /// </summary>
        public static IDisposable DisposeWithReleaseComObject(this object comObject)
        {
            return new ComObjectRelease(comObject);
        }

        sealed class ComObjectRelease : IDisposable
        {
            readonly object _comObject;

            public ComObjectRelease(object comObject)
            {
                _comObject = comObject;
            }

            public void Dispose()
            {
                if (_comObject != null)
                {
                    Marshal.ReleaseComObject(_comObject);
                }
            }
        }
    }
}
