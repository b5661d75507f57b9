using Microsoft.Win32.SafeHandles;

namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// Safe handle for a native registry key
    /// </summary>
    internal class RegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        internal RegistryHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Private constructor wrapping an existing handle that is not released.
        /// </summary>
        /// <param name="handle">Existing registry key handle</param>
        private RegistryHandle(System.IntPtr handle)
            : base(false)
        {
            SetHandle(handle);
        }
        #endregion

        #region Public static fields
        /// <summary>
        /// Local machine handle
        /// </summary>
        internal static readonly RegistryHandle LocalMachine = new RegistryHandle((System.IntPtr)unchecked((int)0x80000002));
        #endregion

        #region Private or protected methods
        protected override bool ReleaseHandle()
        {
            return (NativeRegistryMethods.RegCloseKey(handle) == 0);
        }
        #endregion
    }
}
