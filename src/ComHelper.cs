using System;
using System.Runtime.InteropServices;

namespace KitFlow
{
    public static class ComHelper
    {
        [DllImport("ole32.dll", PreserveSig = true)]
        private static extern int CLSIDFromProgIDEx([MarshalAs(UnmanagedType.LPWStr)] string lpszProgID, out Guid pclsid);

        [DllImport("oleaut32.dll", PreserveSig = true)]
        private static extern int GetActiveObject(ref Guid rclsid, IntPtr pvReserved,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

        /// <summary>
        /// Returns the already running COM object for a ProgID, as GetObject("", progId) does in VBA.
        /// First CLSIDFromProgIDEx, then GetActiveObject from the ROT. No new instance is created.
        /// </summary>
        public static object GetActiveObject(string progId)
        {
            int hr = CLSIDFromProgIDEx(progId, out Guid clsid);
            // A negative HRESULT means failure; an unregistered ProgID throws here before the ROT
            // is consulted.
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
            // Looks only in the Running Object Table; no instance is started.
            hr = GetActiveObject(ref clsid, IntPtr.Zero, out object pUnk);
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
            return pUnk;
        }

        /// <summary>
        /// Returns the running CorelDRAW instance the add-in is attached to, trying each version;
        /// if none is running, a new one is started.
        /// </summary>
        public static object GetCorelApp()
        {
            // The generic ProgID is tried first so any running version is found before the
            // version-specific one.
            string[] progIDs = new string[] { "CorelDRAW.Application", "CorelDRAW.Application.25" };
            foreach (string progId in progIDs)
            {
                try
                {
                    object app = GetActiveObject(progId);
                    if (app != null) return app;
                }
                catch { }
            }
            // Reached only when nothing is running; the version-specific ProgID is preferred when
            // starting a new instance.
            string[] fallback = new string[] { "CorelDRAW.Application.25", "CorelDRAW.Application" };
            foreach (string progId in fallback)
            {
                try
                {
                    Type t = Type.GetTypeFromProgID(progId);
                    if (t != null) return Activator.CreateInstance(t);
                }
                catch { }
            }
            // Null means neither attach nor start worked; callers must check for it.
            return null;
        }
    }
}
