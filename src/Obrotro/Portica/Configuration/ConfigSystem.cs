/*
 * Names the configuration value paths of machine-wide settings, each as a string constant under
 * "/Portica/System/". These are plain strings and nothing here checks their values. When an update
 * document is merged, each of its paths replaces only that path's value, and any path it lacks
 * keeps its old value. In CreateXml output, all of these paths share one System element, because
 * GetOrAddChild reuses an existing child of the same name.
 */
namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// Configuration paths of the machine-wide settings (audio, multimedia, desktop policies, CGP).
    /// </summary>
    internal static class ConfigSystem
    {
        /// <summary>
        /// As in the client paths, each final segment repeats its constant's name, and the list is
        /// kept alphabetical.
        /// </summary>
        internal const string CallbackDelta = "/Portica/System/CallbackDelta";
        internal const string CgpPortNumber = "/Portica/System/CgpPortNumber";
        internal const string CgpTimeout = "/Portica/System/CgpTimeout";
        internal const string ClientAudioQuality = "/Portica/System/ClientAudioQuality";
        /// <summary>
        /// A setting and its Policy companion are two separate paths, and a Merge that carries only
        /// one of them leaves the other unchanged.
        /// </summary>
        internal const string ClientAudioQualityPolicy = "/Portica/System/ClientAudioQualityPolicy";
        internal const string DisableClientAudioMapping = "/Portica/System/DisableClientAudioMapping";
        internal const string DoNotShowWindowContentsWhileDragging = "/Portica/System/DoNotShowWindowContentsWhileDragging";
        internal const string EnableAdaptiveBuffer = "/Portica/System/EnableAdaptiveBuffer";
        internal const string EnablePCMGovernor = "/Portica/System/EnablePCMGovernor";
        internal const string FastAcknowledge = "/Portica/System/FastAcknowledge";
        /// <summary>
        /// The maximum and minimum outstanding limits are independent values, and this class does
        /// nothing to relate them.
        /// </summary>
        internal const string MaxOutstandingBufferLimit = "/Portica/System/MaxOutstandingBufferLimit";
        internal const string MaxOutstandingMillisecs = "/Portica/System/MaxOutstandingMillisecs";
        internal const string MinOutstandingBufferLimit = "/Portica/System/MinOutstandingBufferLimit";
        /// <summary>
        /// The four PCM paths are stored separately, so an update carrying only PCMSamplesPerSec
        /// changes the sample rate and keeps the stored channels, bits and format.
        /// </summary>
        internal const string PCMBitsPerSample = "/Portica/System/PCMBitsPerSample";
        internal const string PCMChannels = "/Portica/System/PCMChannels";
        internal const string PCMOutputFormat = "/Portica/System/PCMOutputFormat";
        internal const string PCMSamplesPerSec = "/Portica/System/PCMSamplesPerSec";
        internal const string SendSilence = "/Portica/System/SendSilence";
        internal const string SndRecSleep = "/Portica/System/SndRecSleep";
        internal const string SpeedScreenMultimediaEnabled = "/Portica/System/SpeedScreenMultimediaEnabled";
        internal const string SpeedScreenMultimediaShadowDisable = "/Portica/System/SpeedScreenMultimediaShadowDisable";
        internal const string SpeedScreenMultimediaUseDefaultBufferSize = "/Portica/System/SpeedScreenMultimediaUseDefaultBufferSize";
        internal const string SpeedScreenMultimediaUserBufferSize = "/Portica/System/SpeedScreenMultimediaUserBufferSize";
        internal const string TurnOffMenuWindowAnimation = "/Portica/System/TurnOffMenuWindowAnimation";
        internal const string TurnOffWallpaper = "/Portica/System/TurnOffWallpaper";
        internal const string TurnOnClientAudioMicrophone = "/Portica/System/TurnOnClientAudioMicrophone";
        /// <summary>
        /// This policy-state path is also separate from TurnOnClientAudioMicrophone and is read or
        /// written on its own.
        /// </summary>
        internal const string TurnOnClientAudioMicrophonePolicyState = "/Portica/System/TurnOnClientAudioMicrophonePolicyState";
    }
}
