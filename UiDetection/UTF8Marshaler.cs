using System;
using System.Runtime.InteropServices;
using System.Text;

namespace UiDetection
{
    /// <summary>
    /// The custom marshaler that the AiElementDet.dll imports name: a string goes to native code as
    /// NUL-terminated UTF-8, and comes back read up to its NUL.
    /// </summary>
    public class UTF8Marshaler : ICustomMarshaler
    {
        private static readonly UTF8Marshaler s_instance = new UTF8Marshaler();

        /// <summary>
        /// The cookie is ignored; one stateless instance serves every import.
        /// </summary>
        public static ICustomMarshaler GetInstance(string cookie)
        {
            return s_instance;
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            if (managedObj == null) return IntPtr.Zero;
            // Appending the NUL before encoding puts the terminator byte at the end of the buffer,
            // which native code reads up to.
            byte[] bytes = Encoding.UTF8.GetBytes((string)managedObj + "\0");
            // Memory from AllocHGlobal must be released by the matching FreeHGlobal in
            // CleanUpNativeData.
            IntPtr native = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, native, bytes.Length);
            return native;
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            if (pNativeData == IntPtr.Zero) return null;
            int length = 0;
            while (Marshal.ReadByte(pNativeData, length) != 0) length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(pNativeData, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            Marshal.FreeHGlobal(pNativeData);
        }

        public void CleanUpManagedData(object managedObj)
        {
        }

        public int GetNativeDataSize()
        {
            // -1 marks the native data as having no fixed size.
            return -1;
        }
    }
}
