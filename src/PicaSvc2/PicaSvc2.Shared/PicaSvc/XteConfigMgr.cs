/*
 * Rewrites the XTE server's httpd.conf so that its listen port, virtual host port and CGP
 * interrupted-session timeout match the values held by ConfigurationManager. The constructor works
 * out the file path once from a machine registry value. PushConfigToFile reads the two settings
 * and passes them to SetConfig, which checks them, reads the whole file as text, substitutes the
 * numbers with regular expressions and writes the text back. Each failure is traced, and a failed
 * update also raises an event-log error that names the file.
 */
using Obrotro.Portica.Base;
using Obrotro.Portica.EventLog;
using Obrotro.Utils.Diagnostics;
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Security;

namespace Obrotro.Portica.Configuration
{
    internal class XteConfigMgr
    {
        /// <summary>
        /// Full path to httpd.conf, set only by the constructor. It stays null when the registry
        /// key or value is missing, and SetConfig and ReadCurrentConfig then refuse to touch any
        /// file.
        /// </summary>
        private readonly String XteConfigFileName;

        private const string XteConfRelativePath = @"conf\httpd.conf";

        // The XTE server root path is read directly from its machine registry key.
        private const string XteRegRoot = @"SOFTWARE\Obrotro\XTEConfig";
        private const string XteRegKeyName = "ServerRootPath";
        /// <summary>
        /// Factor applied to the timeout before it is written, so a setting of 180 becomes 180000.
        /// </summary>
        private const UInt32 SecToMs = 1000;

        public XteConfigMgr()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // The key is opened read-only and disposed by the using block. A missing key or an
                // empty value is only logged. For example, a root of D:\Server gives
                // D:\Server\conf\httpd.conf.
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(XteRegRoot))
                {
                    if (null != regKey)
                    {
                        String rootPath = (String) regKey.GetValue(XteRegKeyName);

                        if (!String.IsNullOrEmpty(rootPath))
                        {
                            XteConfigFileName = Path.Combine(rootPath, XteConfRelativePath);
                        }
                        else
                        {
                            trace.Log("The XTE root path value could not be read from the registry.");
                        }

                    }
                    else
                    {
                        trace.Log("The XTEConfig root registry folder could not be opened.");
                    }

                }
            }
            catch (SecurityException e)
            {
                // Registry access errors are traced and swallowed, so construction does not fail
                // because of them.
                trace.Except(e);
            }
            catch (ObjectDisposedException e)
            {
                trace.Except(e);
            }
            catch (ArgumentException e)
            {
                trace.Except(e);
            }


            trace.Exit();
        }

        public void PushConfigToFile()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            ConfigurationManager configMgr = Singleton<ConfigurationManager>.Instance;
            UInt32 port = 0;
            UInt32 timeout = 0;

            // Both values must be read successfully; if either lookup fails, nothing is written.
            Status portSet = configMgr.GetNumberValue(ConfigSystem.CgpPortNumber, ref port);
            Status timeoutSet = configMgr.GetNumberValue(ConfigSystem.CgpTimeout, ref timeout);

            if ((portSet == Status.Success) && (timeoutSet == Status.Success))
            {
                // The port is narrowed to UInt16 here, and SetConfig then rejects 0.
                if (false == SetConfig((UInt16) port, timeout))
                {
                    trace.Log("Failed to update the CGP/XTE configuration.");
                    LogError();
                }
            }
            else
            {
                trace.Log("There is no updated configuration to push out, port status:{0}, timeout status:{1}", portSet, timeoutSet);
            }

            trace.Exit();
        }

        private bool SetConfig(UInt16 port, UInt32 timeout)
        {

            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            Boolean success = false;
            String confFile = String.Empty;

            // Checks run in order: the path, then the two values, then the file read. The file is
            // only written when every check passes, and a failure at any step returns false.
            if (String.IsNullOrEmpty(XteConfigFileName))
            {
                trace.Log(FunctionTraceLevel.Error, "The XTE full config file name [{0}] was invalid", XteConfigFileName);
            }
            else if ((port < 1) || (timeout > 999999999))
            {
                trace.Log(FunctionTraceLevel.Error, "The supplied config was invalid, port:{0} timeout:{1}", port, timeout);
            }
            else if (false == ReadCurrentConfig(ref confFile))
            {
                trace.Log("Unable to read XTE configuration.");
            }
            else
            {
                InjectParameters(ref confFile, port, timeout);

                if (false == WriteOutConfig(confFile))
                {
                    trace.Log("Failed to write out new XTE config file");
                }
                else
                {
                    success = true;
                }
            }

            trace.Exit("{0}", (object)success);

            return success;
        }

        private void InjectParameters(ref String confFile, UInt16 port, UInt32 timeout)
        {
            // Each replacement string keeps the named prefix group, inserts the new number, and
            // re-appends group 1, which is the trailing whitespace. With port 8080 the pattern is
            // ${prefix}8080$1.
            String portQueryPattern = String.Format("${{prefix}}{0}$1", port);
            String timeoutQueryPattern = String.Format("${{prefix}}{0}$1", (timeout * SecToMs));

            // Multiline makes ^ and $ match at each line, so only lines that hold just Listen and
            // a number change: "Listen 80" becomes "Listen 8080". Trailing whitespace, including a
            // \r from CRLF line endings, is kept through group 1.
            confFile = Regex.Replace(confFile,
                                     @"^(?<prefix>Listen\s+)\d+(\s*)$",
                                     portQueryPattern, 
                                     RegexOptions.Multiline);

            // Same substitution for virtual host headers: "<VirtualHost *:80>" becomes
            // "<VirtualHost *:8080>". A host bound to a named address does not match and is left
            // alone.
            confFile = Regex.Replace(confFile,
                                     @"^(?<prefix><VirtualHost\s+\*:)\d+(>\s*)$",
                                     portQueryPattern,
                                     RegexOptions.Multiline);

            // The timeout directive must be indented, because the pattern needs \s+ before it.
            // With a timeout of 180, the line gets 180000.
            confFile = Regex.Replace(confFile,
                                     @"^(?<prefix>\s+CgpInterruptedSessionTimeout\s+)\d+(\s*)$",
                                     timeoutQueryPattern,
                                     RegexOptions.Multiline);
        }

        private bool WriteOutConfig(String config)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            Boolean success = false;

            try
            {
                // StreamWriter replaces the file's contents entirely with the new text.
                using (StreamWriter outFile = new StreamWriter(XteConfigFileName))
                {
                    outFile.Write(config);
                }

                success = true;
            }
            catch (UnauthorizedAccessException e)
            {
                // Each listed I/O, path or permission exception is traced and turned into a false
                // result; any other exception reaches the caller.
                trace.Except(e);
            }
            catch (DirectoryNotFoundException e)
            {
                trace.Except(e);
            }
            catch (PathTooLongException e)
            {
                trace.Except(e);
            }
            catch (SecurityException e)
            {
                trace.Except(e);
            }
            catch (ObjectDisposedException e)
            {
                trace.Except(e);
            }
            catch (NotSupportedException e)
            {
                trace.Except(e);
            }
            catch (IOException e)
            {
                trace.Except(e);
            }
            catch (ArgumentException e)
            {
                trace.Except(e);
            }

            trace.Exit("{0}", success);

            return success;
        }

        private bool ReadCurrentConfig(ref String config)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            Boolean success = false;

            try
            {
                if (!String.IsNullOrEmpty(XteConfigFileName))
                {
                    // The whole file is read into one string. config is only assigned when the
                    // read succeeds, so on failure the caller keeps its prior value.
                    using (StreamReader inFile = new StreamReader(XteConfigFileName))
                    {
                        config = inFile.ReadToEnd();

                        success = true;
                    }
                }
                else
                {
                    trace.Log("Can't read as no path available for conf file.");
                }
            }
            catch (FileNotFoundException e)
            {
                trace.Except(e);
            }
            catch (DirectoryNotFoundException e)
            {
                trace.Except(e);
            }
            catch (ArgumentNullException e)
            {
                trace.Except(e);
            }
            catch (ArgumentException e)
            {
                trace.Except(e);
            }
            catch (OutOfMemoryException e)
            {
                trace.Except(e);
            }
            catch (IOException e)
            {
                trace.Except(e);
            }

            trace.Exit("{0}", success);

            return success;
        }

        private void LogError()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Raises an event-log error that carries the config file path, which is null if the
            // constructor could not work it out.
            ObrotroProvider.EventWriteErrorFailedXteCfgUpdate(XteConfigFileName);

            trace.Exit();
        }

    }
}
