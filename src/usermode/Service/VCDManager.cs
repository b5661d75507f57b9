/*
 * Holds a fixed list of four virtual-channel drivers (drive, parallel, serial and audio) and
 * forwards each lifecycle call to all of them in list order. Bind builds one IOCTL_CDM_BIND_INFO
 * per session and passes that same struct by ref to every driver in turn. Its UserPolicy_Driver
 * field is a bit mask that GetCdmPolicies builds from the session's drive-redirection policies.
 * Unbind sends a matching IOCTL_CDM_UNBIND_INFO to every driver in the same way. Suspend and
 * resume notices are forwarded per session with no payload beyond the session id.
 */
using System;
using System.Collections.Generic;
using Obrotro.ICA;
using System.Reflection;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
  ///-------------------------------------------------------------------------------
  /// VCDManager
  ///-------------------------------------------------------------------------------
  class VCDManager
  {
      #region private fields
      /// <summary>
      /// Written into BindInfo.Version on every Bind.
      /// </summary>
      const uint CDM_SERVICE_VERSION3 = 8;
      /// <summary>
      /// Filled once in the constructor and never changed afterwards, so every lifecycle call
      /// reaches the same four drivers in the same order.
      /// </summary>
      List<IVirtualChannelControl> _drivers;
      #endregion

      public VCDManager()
      {
          _drivers = new List<IVirtualChannelControl>();

          _drivers.Add(new DriveRedirector("DriveRedirector", @"\\.\PicaDriveControl"));
          _drivers.Add(new LegacyCdmRedirector("ParallelRedirector", @"\\.\PicaParallelRedirector"));
          _drivers.Add(new LegacyCdmRedirector("SerialRedirector", @"\\.\PicaSerialRedirector"));
          // The audio slot always holds exactly one driver: AudioRedirector when IsAvailable
          // returns true, otherwise a LegacyCdmRedirector registered under the same name.
          if (AudioRedirector.IsAvailable())
          {
              _drivers.Add(new AudioRedirector());
          }
          else
          {
              _drivers.Add(new LegacyCdmRedirector("AudioRedirector", @"\\.\PicaAudioRedirector"));
          }
      }

      /// <summary>
      /// Start, Stop and Configure forward to each driver in list order with no error handling
      /// here, so an exception from one driver skips the drivers after it.
      /// </summary>
      public void Start()
      {
          FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

          foreach (IVirtualChannelControl driver in _drivers)
          {
              driver.Start();
          }
          trace.Exit();
      }

      public void Stop()
      {
          FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

          foreach (IVirtualChannelControl driver in _drivers)
          {
              driver.Stop();
          }
          trace.Exit();
      }
      
      public void Configure()
      {
          FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

          foreach (IVirtualChannelControl driver in _drivers)
          {
              driver.SetConfiguration();
          }

          trace.Exit();
      }

      /// <summary>
      /// Returns the Bind result of the last driver only. A false from an earlier driver is logged
      /// and the loop goes on binding the rest.
      /// </summary>
      public bool Bind(uint SessionID)
      {
          FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
       
          bool retval = true;
          IOCTL_CDM_BIND_INFO BindInfo = new IOCTL_CDM_BIND_INFO();

          BindInfo.Status = 0;
          BindInfo.FaultParameter = 0;
          BindInfo.IcaDeviceHandle = 0;
          BindInfo.Version = CDM_SERVICE_VERSION3;
          BindInfo.QualityOfService = 0;
          BindInfo.CacheSize = 0;
          BindInfo.CacheAlwaysWT = 0;

          // The mask is 0 when drive redirection is not allowed for the session.
          BindInfo.UserPolicy_Driver = GetCdmPolicies(SessionID);
          trace.Log("cdm driver policy :{0}", BindInfo.UserPolicy_Driver);

          BindInfo.LogonId = SessionID;
          // The session id doubles as the transport name, and its length is given in bytes at two
          // per UTF-16 char: session 12 gives "12" and a length of 4.
          BindInfo.TransportName   = SessionID.ToString();
          BindInfo.TransportNameLength = (uint)(BindInfo.TransportName.Length * 2);

          foreach (IVirtualChannelControl driver in _drivers)
          {
              // BindInfo is passed by ref, so any field a driver writes back is what the next
              // driver receives.
              retval = driver.Bind(ref BindInfo);
              if (!retval)
              {
                  trace.Log(@"Return:{0}", retval);
              }
          }


          trace.Exit(@"Return:{0}", retval);
          return (retval);
      }

      /// <summary>
      /// Fills the same session and transport fields as Bind. The drivers' results are not
      /// collected, so nothing reports an unbind failure to the caller.
      /// </summary>
      public void Unbind(uint SessionID)
      {
          FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
          IOCTL_CDM_UNBIND_INFO UnbindInfo = new IOCTL_CDM_UNBIND_INFO();

          UnbindInfo.Status = 0;
          UnbindInfo.FaultParameter = 0;
          UnbindInfo.IcaDeviceHandle = 0;
          UnbindInfo.ForceLevel = 1;      //If there are any mounts we should still unbind

          UnbindInfo.LogonId = SessionID;

          UnbindInfo.TransportName = SessionID.ToString();
          UnbindInfo.TransportNameLength = (uint)(UnbindInfo.TransportName.Length * 2);

          foreach (IVirtualChannelControl driver in _drivers)
          {
              driver.Unbind(ref UnbindInfo);
          }

          trace.Exit();
      }

      /// <summary>
      /// Forwards the suspend notice for the session to every driver in list order.
      /// </summary>
      public void NotifySuspended(uint SessionID)
      {
          FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

          foreach (IVirtualChannelControl driver in _drivers)
          {
              driver.NotifySuspended(SessionID);
          }
          trace.Exit();
      }

      /// <summary>
      /// Forwards the resume notice for the session to every driver in list order.
      /// </summary>
      public void NotifyResumed(uint SessionID)
      {
          FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

          foreach (IVirtualChannelControl driver in _drivers)
          {
              driver.NotifyResumed(SessionID);
          }
          trace.Exit();
      }
  
      /// <summary>
      /// Gets the drive mapping flags for the given session
      /// </summary>
      /// <param name="SessionID">The id of the session</param>
      /// <returns>the flags</returns>
      uint GetCdmPolicies(uint SessionID)
      {
          // Bits that can be set: 1 floppy, 2 fixed, 4 network, 8 CD-ROM, 64 removable and 128
          // read-only; 16 and 32 are never set here. Example: with only floppy and CD-ROM allowed
          // and ReadOnlyMappedDrive on, the mask is 1 | 8 | 128 = 137.
          uint cdmpolicies = 0;
          FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

          VCPoliciesAccessors VCPolicies = new VCPoliciesAccessors((Int32)SessionID);
          CdmPoliciesAccessors CDMPolicies = new CdmPoliciesAccessors((Int32)SessionID);

          // check if drive redirection allowed, if not, return 0 to disable drive redir
          bool bDisableDriveRedir=false;
          // bDisableDriveRedir holds AllowDriveRedir, so true means the per-drive-type bits below
          // are evaluated.
          bDisableDriveRedir = VCPolicies.AllowDriveRedir;

          if (bDisableDriveRedir)
          {
              // check for floppy redir
              bool bDisableFloppy = false;
              bDisableFloppy = !CDMPolicies.AllowFloppyDrives;

              if (!bDisableFloppy)
                  cdmpolicies |= 1;


              trace.Log("AllowFloppyDrives = {0}", CDMPolicies.AllowFloppyDrives);

              // check for fixed drive
              bool bDisableFixedDrives = false;
              bDisableFixedDrives = !CDMPolicies.AllowFixedDrives;

              if (!bDisableFixedDrives)
                  cdmpolicies |= 2;

              trace.Log("AllowFixedDrives = {0}", CDMPolicies.AllowFixedDrives);

              // check for network drive redir
              bool bDisableNetworkDrive = false;
              bDisableNetworkDrive = !CDMPolicies.AllowNetworkDrives;

              if (!bDisableNetworkDrive)
                  cdmpolicies |= 4;

              trace.Log("AllowNetworkDrives = {0}", CDMPolicies.AllowNetworkDrives);

              // check for cdrom redir
              bool bDisableCD = false;
              bDisableCD = !CDMPolicies.AllowCdromDrives;


              if (!bDisableCD)
                  cdmpolicies |= 8;

              trace.Log("AllowCdromDrives = {0}", CDMPolicies.AllowCdromDrives);
              
              // check for usb
              bool bDisableUsb = false;
              bDisableUsb = !CDMPolicies.AllowRemoveableDrives;

              if (!bDisableUsb)
              {
                  cdmpolicies |= 64;
                  trace.Log("bDisableUsb: cdmpolicies = {0}", cdmpolicies);
              }

              trace.Log("AllowRemoveableDrives = {0}", CDMPolicies.AllowRemoveableDrives);


              // check for read only drive
              bool bReadOnlyMappedDrive = false;
              // Unlike the checks above, this bit is set when the policy is true, not when a drive
              // type is allowed.
              bReadOnlyMappedDrive = CDMPolicies.ReadOnlyMappedDrive;

              if (bReadOnlyMappedDrive)
              {
                  cdmpolicies |= 128;  // 128 to disable write;
                  trace.Log("bReadOnlyMappedDrive: cdmpolicies = {0}", cdmpolicies);
              }

              trace.Log("ReadOnlyMappedDrive = {0}", CDMPolicies.ReadOnlyMappedDrive);
          }
          else
          {
              // With drive redirection disallowed, every per-type setting is ignored and the mask
              // stays 0.
              trace.Log("CDM Disabled due to policy settings. AllowdriveRedir = {0}", bDisableDriveRedir);
              cdmpolicies = 0;
          }

          trace.Log("GetCdmPolicies Exit. CDM Policies return value is: {0}", cdmpolicies);

          return cdmpolicies;
      }
  }
}
