using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    /// <summary>
    /// The published parameters of each session (written per session by PolicyWriter, for other components to read).
    /// Read from HKLM\SOFTWARE\Policies\Obrotro\ICA\SessionParameters (value name = property name); see PolicyAccessor for the lookup order.
    /// </summary>
    public class SessionParametersAccessors : PolicyAccessor
    {
        public SessionParametersAccessors()
            : this(LockSetting.NoLock, CacheSetting.None)
        {
        }

        public SessionParametersAccessors(LockSetting lockSetting, CacheSetting cacheSetting)
            : base(NoSession, lockSetting, cacheSetting)
        {
        }
    }
}
