using System;
using System.Diagnostics.CodeAnalysis;
using Obrotro.Portica.Base;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Threading;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using ValueType = Obrotro.Portica.Configuration.Types.ValueType;
using System.Text;
using System.Xml;

namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// This class handles access to the on-disk Portica configuration XML data file.
    /// 
    /// Setters:
    /// All setXXX API's take deep copies.  This means there can be no aliasing as a result of a set
    /// operation.  The setXXX API's MUST take a write lock.
    /// 
    /// Getters:
    /// All getXXX API's will return immutable views.  The getXXX API's now take a read lock so a 
    /// getXXX result could be slightly out of date when the result is used by the caller.
    /// </summary>
    internal class ConfigurationManager
    {
        private static class LockTimeouts
        {
            /// <summary>
            /// Read lock timeout.
            /// </summary>
            public const int Read = 2000;//ms

            /// <summary>
            /// Write lock timeout.
            /// </summary>
            public const int Write = 2000;//ms
        }

        private const string DefaultConfigFileName = "PorticaConfig.xml";
        private const string ExtensionTypeName = "ExtensionType";
        private const string DefaultXmlResourceName = "Obrotro.Portica.Xml.PorticaConfig.xml";
        private const string SchemaResourceName = "Obrotro.Portica.Xml.Portica.xsd";
        public const string PorticaNamespace = "Portica.xsd";
        public const string PorticaPrefix = "pica";
        public const string PorticaRoot = "Config";

        // File-system path to the segment of the official product distribution default configuration
        private readonly string _defaultConfigPath;

        // XML related resources
        //
        private XmlDocument _xml;
        private XPathNavigator _xpath;
        private XmlNamespaceManager _manager;
        private XmlReaderSettings _xrs;
        private XmlReaderSettings _basicXrs;
        private ReaderWriterLock _rwLock;
        private int _sequence;

        // Function trace setting obtained from on-disk default configuration override (if present).
        private int _traceLevel = -1;

        // CDF trace setting obtained from on-disk default configuration override (if present).
        private int _cdfLevel = -1;

        // Logfile level setting obtained from on-disk default configuration override (if present).
        private int _logFileLevel = -1;

        // Logfile path setting obtained from on-disk default configuration override (if present).
        private string _logFilePath = null;

        /// <summary>
        /// The Configuration Manager will make use of the on-disk configuration file
        /// to further customize/override Portica configuration parameter values.
        /// </summary>
        public ConfigurationManager()
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);

            _rwLock = new ReaderWriterLock();
            _sequence = 0;


            _basicXrs = new XmlReaderSettings();
            _basicXrs.IgnoreComments = true;
            _basicXrs.IgnoreWhitespace = true;
            _basicXrs.CloseInput = true;
            _basicXrs.ConformanceLevel = ConformanceLevel.Document;
            _basicXrs.ValidationType = ValidationType.None;

            // Determine the path to the on-disk a copy of the default configuration.
            string defaultConfigPath = null;

            // Step 1: Attempt to look in the registry
            var regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\Portica");
            if (regKey != null)
            {
                var path = (string)regKey.GetValue("PorticaConfigPath");
                if (path != null && path.Length > 0)
                {
                    defaultConfigPath = path;
                }
            }

            // Step 2: Attempt to determine the path via our own assembly.
            if (defaultConfigPath == null)
            {
                // fall back to a relative path from the executing assembly
                var myAssembly = Assembly.GetAssembly(typeof(ConfigurationManager));
                var basePath = myAssembly.ManifestModule.FullyQualifiedName.Substring(0, myAssembly.ManifestModule.FullyQualifiedName.IndexOf(myAssembly.ManifestModule.Name));
                defaultConfigPath = basePath + @"Xml\";
            }
            _defaultConfigPath = defaultConfigPath + DefaultConfigFileName;
            
            methodLog.Exit();
        }

        public int OnDiskTraceLevel
        {
            get { return _traceLevel; }
        }

        public int OnDiskCdfLevel
        {
            get { return _cdfLevel; }
        }

        public int OnDiskLogFileLevel
        {
            get { return _logFileLevel; }
        }

        public string OnDiskLogFilePath
        {
            get { return _logFilePath; }
        }

        /// <summary>
        /// Load the embedded default configuration and remember the XML parsing methods that we need later.
        /// Handle the on-disk overlay merge onto the default configuration.
        /// </summary>
        /// <returns>True if successful, false if not.</returns>
        public bool Initialize()
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            var success = false;

            try
            {
                // Use default settings
                _xrs = new XmlReaderSettings();


                // Set up the schema validation
                _xrs.Schemas.Add(PorticaNamespace, XmlReader.Create(GetSchema()));
                _xrs.ValidationType = ValidationType.Schema;
                _xrs.IgnoreWhitespace = true;
                _xrs.CloseInput = true;

                RestoreDefaultIcaConfig(true);

                success = true; // If we got this far, the on-disk configuration was successfully
                                // read and incorporated into the active configuration.
            }
            catch (ConfigurationException e)
            {
                // This can only happen if the embeded default configuration was corrupted

                methodLog.Except(e);
            }
            catch (XmlSchemaException e)
            {
                // This can only happen if the schema file was corrupted

                methodLog.Except(e);

                // Write an error event about being unable to load the default config
                WriteEventDefaultCfgError(e.Message);
            }
            catch (ArgumentNullException e)
            {
                // This can only happen if the schema file or composition were corrupted

                methodLog.Except(e);

                // Write an error event about being unable to load the default config
                WriteEventDefaultCfgError(e.Message);
            }

            methodLog.Exit();
            return success;
        }

        private static Stream GetStreamFromResource(string resourceName)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);

            Stream stream = null;
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                stream = assembly.GetManifestResourceStream(resourceName);
            }
            catch (ArgumentNullException e)
            {
                // caused by name=null
                methodLog.Except(e);
            }
            catch (ArgumentException e)
            {
                // caused by name=""
                methodLog.Except(e);
            }
            catch (FileLoadException e)
            {
                // In .NET 3.x, could happen because we are an assemblyloader (as well as a user)
                // In .NET 4, could happen because loading an assembly caused another load which
                // was incompatible
                methodLog.Except(e);
            }
            catch (FileNotFoundException e)
            {
                // level loader context could not be found (can't normally happen??)
                methodLog.Except(e);
            }
            catch (BadImageFormatException e)
            {
                // Resource file is bad?  (can't normally happen??)
                methodLog.Except(e);
            }

            methodLog.Exit("Stream set={0}", stream != null);
            return stream;
        }

        /// <summary>
        /// Returns a stream with the embedded default configuration.
        /// </summary>
        /// <returns>The default configuration or null</returns>
        private Stream GetDefaultConfig()
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);

            var configStream = GetStreamFromResource(DefaultXmlResourceName);

            methodLog.Exit();
            return configStream;
        }

        /// <summary>
        /// Returns a stream with the embedded Portica XML schema.
        /// </summary>
        /// <returns>The schema or null</returns>
        private Stream GetSchema()
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);

            var schemaStream = GetStreamFromResource(SchemaResourceName);

            methodLog.Exit();
            return schemaStream;
        }

        /// <summary>
        /// Returns the embedded Portica XML schema as an UTF-16 string.  This is the 
        /// original schema connected onto the same line.
        /// </summary>
        /// <returns>The schema</returns>
        public string GetConfigSchema()
        {
            return GetXmlStreamAsString(GetSchema());
        }

        /// <summary>
        /// Get the default configuration modified by the on-disk overlay.
        /// The document will be validated against the schema.
        /// </summary>
        /// <returns>The configuration as an UTF-16 string</returns>
        public string GetDefaultConfiguration()
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            var defaultXmlDoc = ConvertStreamToDoc(GetDefaultConfig());

            // Merge with on-disk default configuration.
            ConfigurationDocument doc = new ConfigurationDocument();
            doc.LoadDocument(defaultXmlDoc);
            string seedConfig;

            if (GetOnDiskDefaultOverride(ref doc))
            {
                // Initialize the configuration all the way.
                seedConfig = doc.CreateXml(PorticaRoot, PorticaNamespace);

                // validate the combined config
                try
                {
                    ValidateConfig(seedConfig);
                }
                catch (ConfigurationException e)
                {
                    methodLog.Log(
                        "The merged internal and on-disk config was invalid: {0}, {1}",
                        e.Reason,
                        e.Message);

                    // Just use the internal default config
                    seedConfig = defaultXmlDoc.OuterXml;
                    ValidateConfig(seedConfig);
                }
            }
            else
            {
                // Initialize from the embedded default configuration.
                methodLog.Log("No on-disk override to the default config is available.");
                seedConfig = doc.CreateXml(PorticaRoot, PorticaNamespace);
                ValidateConfig(seedConfig);
            }

            methodLog.Exit();
            return seedConfig;
        }

        /// <summary>
        /// Return the currently loaded configuration XML blob.
        /// </summary>
        /// <returns>The configuration as UTF-16 string.</returns>
        public string GetCurrentConfiguration()
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                _rwLock.AcquireReaderLock(LockTimeouts.Read);
                return _xml.OuterXml;
            }
            catch (ApplicationException)
            {
                // timeout waiting for lock
                throw new ConfigurationException(ConfigurationException.ReasonEnum.LockTimeout, Properties.Resources.ConfigMgr_ReadLockTimeout);
            }
            finally
            {
                _rwLock.ReleaseLock();
                methodLog.Exit();
            }
        }

        /// <summary>
        /// A helper to convert an XML stream into an un-typed XML string.
        /// 
        /// This will skip XML schema validation.
        /// </summary>
        /// <param name="xmlStream">A validated stream for the config</param>
        /// <returns>The complete configuration as an UTF-16 string, or null if unable to create XmlDocument
        /// from the xmlStream.</returns>
        private string GetXmlStreamAsString(Stream xmlStream)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);

            try
            {
                using (var reader = XmlReader.Create(xmlStream, _basicXrs))
                {
                    var document = new XmlDocument();
                    document.Load(reader);
                    return document.OuterXml;
                }
            }
            catch (ArgumentNullException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, e.Message);
            }
            catch (XmlException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, e.Message);
            }
            finally
            {
                methodLog.Exit();
            }
        }

        /// <summary>
        /// Restores the configuration to the on-disk default configuration.
        /// </summary>
        public void RestoreDefaultIcaConfig()
        {
            RestoreDefaultIcaConfig(false);
        }

        /// <summary>
        /// Restores the configuration to the default configuration.
        /// </summary>
        /// <param name="calledByInitialize">Is this called by the Initialize procedure or not</param>
        private void RestoreDefaultIcaConfig(bool calledByInitialize)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                // Initialize from the embedded default configuration.
                LoadXmlStream(GetDefaultConfig());
            }
            catch (ConfigurationException e)
            {
                WriteEventDefaultCfgError(e.Message);
                throw;
            }

            // Merge with on-disk default configuration. We should always get a valid 
            // combined configuration here as we have confirmed that the on-disk
            // configuration is valid by now during initialization.

            // If we're called from the Initialize path, then we want to read
            // the state of the on-disk logging controls
            ConfigurationDocument doc = new ConfigurationDocument();
            if (GetOnDiskDefaultOverride(ref doc))
            {
                try
                {
                    Update(doc);
                }
                catch (ConfigurationException e)
                {
                    methodLog.Log(
                        "The on-disk config was invalid and has been ignored: {0}, {1}",
                        e.Reason,
                        e.Message);
                }

                if (calledByInitialize)
                {
                    // Parse the on-disk logging controls
                    string logLevel = doc.GetValue("/Portica/FunctionTrace/LogLevel");
                    if (!string.IsNullOrEmpty(logLevel))
                    {
                        try
                        {
                            _traceLevel = int.Parse(logLevel);
                        }
                        catch (Exception)
                        {
                            // An invalid trace level
                        }
                    }

                    string cdfLevel = doc.GetValue("/Portica/CdfTrace/LogLevel");
                    if (!string.IsNullOrEmpty(cdfLevel))
                    {
                        try
                        {
                            _cdfLevel = int.Parse(cdfLevel);
                        }
                        catch (Exception)
                        {
                            // An invalid CDF level
                        }
                    }

                    string logFile = doc.GetValue("/Portica/LogFile/LogLevel");
                    if (!string.IsNullOrEmpty(logFile))
                    {
                        try
                        {
                            _logFileLevel = int.Parse(logFile);
                        }
                        catch (Exception)
                        {
                            // An invalid trace level
                        }
                    }

                    string logPath = doc.GetValue("/Portica/LogFile/LogPath");
                    if (!string.IsNullOrEmpty(logPath))
                    {
                        _logFilePath = logPath;
                    }

                }
            }

            methodLog.Exit();
        }

        /// <summary>
        /// Takes an XML blob in string format, parses it, and checks for well-formedness.  It then 
        /// overwrites configuration values with new config values for only those elements
        /// present in the passed parameter.
        /// </summary>
        /// <param name="updateXml">Fragment of xml that will replace elements</param>
        /// <exception cref="ConfigurationException">ConfigurationException</exception>
        public void Update(string updateXml)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace, "UpdateXml:{0}", updateXml);

            // Let's first do a check for null or zero-length string.
            if (String.IsNullOrEmpty(updateXml))
            {
                WriteEventInvalidConfig(Properties.Resources.ConfigMgr_NullOrEmptyUpdate);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.XmlNotWellFormed, Properties.Resources.ConfigMgr_NullOrEmptyUpdate);
            }

            // Let's do very basic XML parsing to see if we even have a well-formed XML document.
            var xmlDoc = new XmlDocument();
            try
            {
                var xrs = new XmlReaderSettings();
                xrs.ValidationType = ValidationType.None;
                xrs.IgnoreWhitespace = true;
                xrs.CloseInput = true;
                var reader = XmlReader.Create(new StringReader(updateXml), xrs);
                xmlDoc.Load(reader);
                reader.Close();
            }
            catch (XmlException e)
            {
                WriteEventInvalidConfig(e.Message);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.XmlNotWellFormed, e.Message);
            }
            catch (NullReferenceException e)
            {
                WriteEventInvalidConfig(e.Message);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, string.Format("{0} {1}", Properties.Resources.ConfigMgr_InternalError, e.Message));
            }
            catch (ArgumentException e)
            {
                WriteEventInvalidConfig(e.Message);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, string.Format("{0} {1}", Properties.Resources.ConfigMgr_InternalError, e.Message));
            }

            // Now use the existing Update procedure to do the rest.
            var updateDoc = new ConfigurationDocument();
            updateDoc.LoadDocument(xmlDoc);
            Update(updateDoc);
            methodLog.Exit();
        }

        /// <summary>
        /// Takes a Configuration document parses it.  It then overwrites configuration values with 
        /// new config values for only those elements present in the passed parameter.
        /// </summary>
        /// <param name="update">Configuration document of nodes that will replace their counterparts</param>
        /// <exception cref="ConfigurationException">ConfigurationException</exception>
        public void Update(ConfigurationDocument update)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            /* Effectively, what we need to get is the complete configuration, the parsed 
             * configuration, we need to update it, we then need to serialize the
             * new configuration.
             * 
             * There's no way to know if it's valid or to start up a service that depends on it
             * until we've finished the deserialization, so we can't we can't have
             * multiple states for our configuration state as with the top level Portica
             * state machine.
             * 
             * We serialize the existing configuration into a ConfigurationDocument
             * We fold the update into the ConfigurationDocument
             * We serialize the ConfigurationDocument into a new XML string
             * Then we replace it into the ConfigurationManager and at that point the
             * active configuration becomes the new one.
             */

            // Let's first serialize the existing configuration right away while 
            // capturing the current sequence of the Configuration.
            var currentDoc = new ConfigurationDocument();
            int lastSequence = 0;
            try
            {
                _rwLock.AcquireReaderLock(LockTimeouts.Read);
                lastSequence = Interlocked.Increment(ref _sequence);
                currentDoc.LoadDocument(_xml);
            }
            catch (ApplicationException)
            {
                // timeout waiting for lock
                throw new ConfigurationException(ConfigurationException.ReasonEnum.LockTimeout, Properties.Resources.ConfigMgr_ReadLockTimeout);
            }
            finally
            {
                _rwLock.ReleaseLock();
            }

            // Merge the changes to the currently base
            currentDoc.Merge(update);

            // Serialize the update
            string newConfig = currentDoc.CreateXml(PorticaRoot, PorticaNamespace);

            try
            {
                /* We need to override the schema validation on Type members in {ExtensionParameter} elements
                 * because the schema assumes that Type members can only occur on Extension elements (since that's how it
                 * used to be in the good old days).
                 */
                SkipTypeValidatingReader reader = new SkipTypeValidatingReader(new StringReader(newConfig), ExtensionTypeName, PorticaNamespace, XmlReader.Create(GetSchema()));

                // let's first do a check for malformed XML
                var xmlDoc = new XmlDocument();

                // Load performs both XML well-formedness and schema validation checks
                xmlDoc.Load(reader);

                // we now have an configuration with the update applied.  The user-supplied
                // update is good, but there could be defaults and stuff that have to be
                // created after the update is applied.
                // all is good, now let's do the update.
                SetConfig(lastSequence, xmlDoc);
            }
            catch (ConfigurationException e)
            {
                WriteEventInvalidConfig(e.Message);
                throw;
            }
            catch (System.Security.SecurityException e)
            {
                WriteEventInvalidConfig(e.Message);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, e.Message);
            }
            catch (XmlSchemaValidationException e)
            {
                WriteEventInvalidConfig(e.Message);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.SchemaValidationFailed, e.Message);
            }
            catch (XmlSchemaException)
            {
                // internal error, they gave us a correct update document, but we made a schema error so bad that the
                // final combination was no good

                WriteEventInvalidConfig(Properties.Resources.ConfigMgr_SchemaIsCorrupt);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, Properties.Resources.ConfigMgr_SchemaIsCorrupt);
            }
            catch (ArgumentNullException e)
            {
                WriteEventInvalidConfig(e.Message);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, string.Format("{0} {1}", Properties.Resources.ConfigMgr_InternalError, e.Message));
            }
            finally
            {
                methodLog.Exit();
            }
        }

        /// <summary>
        /// Gets the named value.
        /// </summary>
        /// <param name="name">Name in xpath format. Absolute only, so name must be of form /tag/tag/etc</param>
        /// <param name="value">value will be set to the node contents</param>
        /// <param name="callerValueType">The type of the qcVal argument</param>
        /// <returns>Status.Success, Status.InvalidValue, Status.InvalidType, Status.Error, Status.ValueNotFound</returns>
        /// <exception cref="ConfigurationException">ConfigurationException</exception>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "uint", Justification = "Do not want to change value declared in native C++ public interface library.")]
        public Status GetValue(string name, out object value, out ValueType callerValueType)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);

            var status = Status.Error;

            // Initialize default values up front to take care of errors.
            callerValueType = Types.ValueType.PVT_STRING;
            value = "";

            try
            {
                _rwLock.AcquireReaderLock(LockTimeouts.Read);

                var node = Find(name);
                if (node == null) return Status.ValueNotFound;

                status = Status.Success;

                // Cache this as it may require additional memory allocations and GC
                callerValueType = GetNodeType(node);

                methodLog.Log("CallerValueType = {0}", callerValueType.ToString());

                // Set the value based on the type
                switch (callerValueType)
                {
                    case ValueType.PVT_BINARY:
                        {
                            var nodeVal = "";
                            GetNodeValue(node, ref nodeVal);
                            value = nodeVal;
                            methodLog.Log("binary value returned {0}", value);
                            break;
                        }
                    case ValueType.PVT_BOOLEAN:
                        {
                            var nodeVal = false;
                            GetNodeValue(node, ref nodeVal);
                            value = nodeVal.ToString();
                            break;
                        }
                    case ValueType.PVT_MULTISTRING:
                        {
                            var childIterator = node.SelectChildren("value", PorticaNamespace);
                            var values = new string[childIterator.Count];
                            var i = 0;
                            foreach (XPathNavigator navigator in childIterator)
                            {
                                values[i++] = navigator.Value;
                            }
                            value = values;
                            break;
                        }
                    case ValueType.PVT_NUMBER:
                        {
                            uint nodeVal = 0;
                            if (!GetNodeValue(node, ref nodeVal)) break;
                            value = nodeVal.ToString();
                            break;
                        }
                    case ValueType.PVT_POLICY:
                        {
                            var nodeVal = node.Value.ToLower();
                            try
                            {
                                PolicyState p = (PolicyState)Enum.Parse(typeof(PolicyState), nodeVal);
                                value = p.ToString();
                            }
                            catch (ArgumentException e)
                            {
                                methodLog.Except(e);
                                status = Status.InvalidState;
                            }
                            break;
                        }
                    case ValueType.PVT_STRING:
                        {
                            value = node.Value;
                            break;
                        }
                    case ValueType.PVT_ERROR:
                        {
                            status = Status.IncorrectType;
                            break;
                        }
                    default:
                        {
                            status = Status.IncorrectType;
                            break;
                        }
                }
            }
            catch (ApplicationException e)
            {
                // timeout waiting for lock or DynSettingCacheOnTheFlight has been invalidated.
                methodLog.Except(e);
            }
            finally
            {
                _rwLock.ReleaseLock();
                if (callerValueType == ValueType.PVT_MULTISTRING)
                {
                    methodLog.Exit("Name:{0} Multistring value (separated by '\\0'):{1}", name, string.Join("\\0", (string[])value));
                }
                else
                {
                    methodLog.Exit("Name:{0} value:{1}", name, value);
                }
            }

            return status;
        }

        /// <summary>
        /// Gets the named value's type.
        /// </summary>
        /// <param name="name">Name in xpath format. Absolute only, so name must be of form /tag/tag/etc</param>
        /// <param name="type">value will be set to the node's type</param>
        /// <returns>Status.Success, Status.Error, Status.ValueNotFound</returns>
        /// <exception cref="ConfigurationException">ConfigurationException</exception>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "uint", Justification="Do not want to change value declared in native C++ public interface library.")]
        public Status GetValueType(string name, ref uint type)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);
            try
            {
                _rwLock.AcquireReaderLock(LockTimeouts.Read);

                var node = Find(name);
                if (node == null) return Status.ValueNotFound;

                var valueType = GetNodeType(node);
                if (valueType == ValueType.PVT_ERROR) return Status.InvalidType;

                // Set the actual value
                type = (uint)valueType;
                return Status.Success;
            }
            catch (ApplicationException e)
            {
                // lock timeout exception
                methodLog.Except(e);
            }
            finally
            {
                _rwLock.ReleaseLock();
                methodLog.Exit("Name:{0} Type:{1}", name, type);
            }

            return Status.Error;
        }

        /// <summary>
        /// Gets the size in bytes of the value.  This is needed for the API layer to create a buffer large enough to hold the value.
        /// NOTE: the value is in unmanaged byte-length format but xpath & dot net internals are in wide characters.  So the size
        /// computed here is not the same as the .net internal string length.
        /// </summary>
        /// <param name="name">Name in xpath format. Absolute only, so name must be of form /tag/tag/etc</param>
        /// <param name="size">Size of the value.</param>
        /// <returns>
        /// Status.Success, Status.Error, Status.ValueNotFound, Status.InvalidType
        /// </returns>
        /// <exception cref="ConfigurationException">ConfigurationException</exception>
        public Status GetValueSize(string name, ref uint size)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);
            try
            {
                _rwLock.AcquireReaderLock(LockTimeouts.Read);

                var node = Find(name);
                if (node == null) return Status.ValueNotFound;

                switch (GetNodeType(node))
                {
                    case ValueType.PVT_BOOLEAN:
                    case ValueType.PVT_NUMBER:
                    case ValueType.PVT_POLICY:
                        {
                            size = sizeof(uint);
                            break;
                        }
                    case ValueType.PVT_STRING:
                        {
                            size = (uint)(node.Value.Length + 1) * 2;
                            break;
                        }
                    case ValueType.PVT_MULTISTRING:
                        {
                            size = 0;
                            var childIterator = node.SelectChildren("value", PorticaNamespace);
                            foreach (XPathNavigator navigator in childIterator)
                            {
                                size += (uint)(navigator.Value.Length + 1);
                            }
                            // account for the double null that terminates all multistrings and marks the overall
                            // length in bytes.
                            size = (size + 1) * 2;
                            break;
                        }
                    case ValueType.PVT_BINARY:
                        {
                            var value = (byte[])node.TypedValue;
                            size = (uint)value.Length;
                            break;
                        }
                    default:
                        {
                            return Status.InvalidType;
                        }
                }
                return Status.Success;
            }
            catch (ApplicationException e)
            {
                // lock timeout exception
                methodLog.Except(e);
            }
            finally
            {
                _rwLock.ReleaseLock();
                methodLog.Exit("Name:{0} size:{1}", name, size);
            }

            return Status.Error;
        }

        /// <summary>
        /// Gets a bool value given a name. 
        /// </summary>
        /// <param name="name">Name in xpath format. Absolute only, so name must be of form /tag/tag/etc</param>
        /// <param name="value">value will be set to the node contents</param>
        /// <returns>Status.Success, Status.InvalidValue, Status.InvalidType</returns>
        /// <exception cref="ConfigurationException">ConfigurationException</exception>
        public Status GetBoolValue(string name, ref bool value)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);
            try
            {
                _rwLock.AcquireReaderLock(LockTimeouts.Read);

                var node = Find(name);
                if (node == null) return Status.ValueNotFound;

                if (GetNodeType(node) == ValueType.PVT_BOOLEAN)
                {
                    if (GetNodeValue(node, ref value))
                    {
                        return Status.Success;
                    }
                    else
                    {
                        return Status.InvalidValue;
                    }
                }
                else
                {
                    return Status.IncorrectType;
                }
            }
            catch (ApplicationException e)
            {
                // lock timeout exception
                methodLog.Except(e);
            }
            finally
            {
                _rwLock.ReleaseLock();
                methodLog.Exit("Name:{0} Value{1}", name, value);
            }

            return Status.Error;
        }

        /// <summary>
        /// Gets a numeric value given a name.
        /// </summary>
        /// <param name="name">Name in xpath format. Absolute only, so name must be of form /tag/tag/etc</param>
        /// <param name="value">value will be set to the node contents</param>
        /// <returns>Status.Success, Status.InvalidValue, Status.InvalidType</returns>
        /// <exception cref="ConfigurationException">ConfigurationException</exception>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "uint", Justification = "Do not want to change value declared in native C++ public interface library.")]
        public Status GetNumberValue(string name, ref uint value)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);
            try
            {
                _rwLock.AcquireReaderLock(LockTimeouts.Read);

                var node = Find(name);
                if (node == null) return Status.ValueNotFound;

                if (GetNodeType(node) == ValueType.PVT_NUMBER)
                {
                    uint nodeVal = 0;
                    if (GetNodeValue(node, ref nodeVal))
                    {
                        value = nodeVal;
                        return Status.Success;
                    }
                    else
                    {
                        return Status.InvalidValue;
                    }
                }
                else
                {
                    return Status.IncorrectType;
                }
            }
            catch (ApplicationException e)
            {
                // lock timeout exception
                methodLog.Except(e);
            }
            finally
            {
                _rwLock.ReleaseLock();
                methodLog.Exit("Name:{0} value:{1}", name, value);
            }

            return Status.Error;
        }

        /// <summary>
        /// Gets a string value given a name. 
        /// </summary>
        /// <param name="name">Name in xpath format. Absolute only, so name must be of form /tag/tag/etc</param>
        /// <param name="value">value will be set to the node contents</param>
        /// <returns>Status.Success, Status.InvalidValue, Status.InvalidType</returns>
        /// <exception cref="ConfigurationException">ConfigurationException</exception>
        public Status GetStringValue(string name, ref string value)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);
            try
            {
                _rwLock.AcquireReaderLock(LockTimeouts.Read);

                var node = Find(name);
                if (node == null) return Status.ValueNotFound;

                if (GetNodeType(node) == ValueType.PVT_STRING)
                {
                    value = node.Value;
                    return Status.Success;
                }
                else
                {
                    return Status.IncorrectType;
                }
            }
            catch (ApplicationException e)
            {
                // lock timeout exception
                methodLog.Except(e);
            }
            finally
            {
                _rwLock.ReleaseLock();
                methodLog.Exit("Name:{0} value:{1}", name, value);
            }

            return Status.Error;
        }

        /// <summary>
        /// Gets a multi-string value given a name. 
        /// </summary>
        /// <param name="name">Name in xpath format. Absolute only, so name must be of form /tag/tag/etc</param>
        /// <param name="value">value will be set to the node contents</param>
        /// <returns>Status.Success, Status.InvalidValue, Status.InvalidType</returns>
        /// <exception cref="ConfigurationException">ConfigurationException</exception>
        public Status GetMultiStringValue(string name, ref string value)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);
            try
            {
                _rwLock.AcquireReaderLock(LockTimeouts.Read);

                var node = Find(name);
                if (node == null) return Status.ValueNotFound;

                if (GetNodeType(node) == ValueType.PVT_MULTISTRING)
                {
                    var sb = new StringBuilder();
                    XPathNodeIterator childIterator = node.SelectChildren("value", PorticaNamespace);
                    foreach (XPathNavigator navigator in childIterator)
                    {
                        sb.Append(navigator.Value).Append("\0");
                    }
                    value = sb.ToString();
                    return Status.Success;
                }
                else
                {
                    return Status.IncorrectType;
                }
            }
            catch (ApplicationException e)
            {
                // lock timeout exception
                methodLog.Except(e);
            }
            finally
            {
                _rwLock.ReleaseLock();
                methodLog.Exit("Name:{0} value:{1}", name, value);
            }

            return Status.Error;
        }

        /// <summary>
        /// Retrieve a binary value from the configuration.
        /// </summary>
        /// <param name="name">Configuration xpath</param>
        /// <param name="value">value will be set to the node contents</param>
        /// <returns>Status.Success, Status.InvalidValue, Status.InvalidType</returns>
        /// <exception cref="ConfigurationException">ConfigurationException</exception>
        public Status GetBinaryValue(string name, ref byte[] value)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);
            try
            {
                _rwLock.AcquireReaderLock(LockTimeouts.Read);

                var node = Find(name);
                if (node == null) return Status.ValueNotFound;

                if (GetNodeType(node) == ValueType.PVT_BINARY)
                {
                    value = (byte[])node.TypedValue;
                    return Status.Success;
                }
                else
                {
                    return Status.IncorrectType;
                }
            }
            catch (ApplicationException e)
            {
                // lock timeout exception
                methodLog.Except(e);
            }
            finally
            {
                _rwLock.ReleaseLock();
                methodLog.Exit("Name:{0} value:{1}", name, value);
            }

            return Status.Error;
        }

        /// <summary>
        /// Retrieve a PolicyState from the configuration.
        /// </summary>
        /// <param name="name">Name in xpath format. Absolute only, so name must be of form /tag/tag/etc</param>
        /// <param name="state">state will be set to the PolicyState of the node.</param>
        /// <returns>Status.Success, Status.InvalidValue, Status.InvalidType</returns>
        /// <exception cref="ConfigurationException">When an internal error occurs.</exception>
        public Status GetPolicyState(string name, ref PolicyState state)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);
            try
            {
                _rwLock.AcquireReaderLock(LockTimeouts.Read);

                var node = Find(name);
                if (node == null) return Status.ValueNotFound;

                if (GetNodeType(node) == ValueType.PVT_POLICY)
                {
                    var val = node.Value.ToLower();
                    try
                    {
                        state = (PolicyState)Enum.Parse(typeof(PolicyState), val);
                    }
                    catch (ArgumentException e)
                    {
                        methodLog.Except(e);
                        return Status.InvalidState;
                    }
                    return Status.Success;
                }
                else
                {
                    return Status.IncorrectType;
                }
            }
            catch (ApplicationException e)
            {
                // lock timeout exception
                methodLog.Except(e);
            }
            finally
            {
                _rwLock.ReleaseLock();
                methodLog.Exit("Name:{0} state:{1}", name, state);
            }

            return Status.Error;
        }

        /// <summary>
        /// Provides access to configuration values that must come from a live session.  
        /// 
        /// Currently only one such parameter is supported: "/Portica/IcaSettings/TimeSinceLastUserInputMsec"
        /// </summary>
        /// <param name="name">The name of the configuration parameter</param>
        /// <param name="value">Where the value will be placed if the method returns Status.Success</param>
        /// <returns>Status.ValueNotFound if name is not the supported parameter, Status.Success or Status.Error otherwise.</returns>
        public Status GetDynamicNumber64Value(string name, out ulong value)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);
            value = 0;

            try
            {
                if (ConfigSession.DynamicTimeSinceLastUserInputMsec == name)
                {
                    methodLog.Log(FunctionTraceLevel.DeepFunctionTrace, "Query for '{0}'.", name);

                    // Use this to lock only a session object.
                    using (LockedItem<IcaSession> session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                    {
                        if (!session.Item.GetElapsedInputTimeInMilliSeconds(out value))
                        {
                            methodLog.Log(FunctionTraceLevel.Important, "GetElapsedInputTimeInMilliSeconds failed.");
                            return Status.Error;
                        }

                        methodLog.Log(FunctionTraceLevel.DeepFunctionTrace, 
                            "Query for '{0}' success. Value: {1}", name, value);
                    }

                    return Status.Success;
                }
                else
                {
                    return Status.ValueNotFound;
                }
            }
            catch (ApplicationException e)
            {
                // lock timeout exception
                methodLog.Except(e);
            }
            finally
            {
                // Any lock timeout results in returning Status.Error.
                methodLog.Exit("Name:{0} value:{1}", name, value);
            }

            return Status.Error;
        }

        /// <summary>
        /// Gets a string consisting of children names (one level) of /Name/.
        /// </summary>
        /// <param name="name">Name in xpath format. Absolute only, so name must be of form /tag/tag/etc</param>
        /// <param name="childNames">Children will be set to the node contents</param>
        /// <returns>Status.Success, Status.Error, Status.ValueNotFound</returns>
        /// <exception cref="ConfigurationException">ConfigurationException</exception>
        public Status GetChildNames(string name, ref string childNames)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);
            try
            {
                _rwLock.AcquireReaderLock(LockTimeouts.Read);

                var node = Find(name);
                if (node == null) return Status.ValueNotFound;

                var sb = new StringBuilder();
                var childIterator = node.SelectChildren(XPathNodeType.Element);
                foreach (XPathNavigator child in childIterator)
                {
                    sb.Append(child.Name).Append("\0");
                }

                childNames = sb.ToString();

                return Status.Success;
            }
            catch (ApplicationException e)
            {
                // lock timeout exception
                methodLog.Except(e);
            }
            finally
            {
                _rwLock.ReleaseLock();
                methodLog.Exit("Name:{0} childNames{1}", name, childNames);
            }

            return Status.Error;
        }

        /// <summary>
        /// Query the configuration.
        /// </summary>
        /// <param name="query">A well formed XPath, absolute only.  Must match the namespace in the XML.</param>
        /// <returns>An XmlNode, or null if the query did not match anything or failed.</returns>
        private XPathNavigator Find(string query)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);
            XPathNavigator node = null;

            try
            {
                // Prepend namespace to each element
                var prefix = "/" + PorticaPrefix + ":";

                // The supplied path might start with a slash, so omit it before we split
                // into path elements.
                if ('/' == query[0]) query = query.Substring(1);

                // Append the prefix
                var xpath = "/" + prefix + string.Join(prefix, query.Split('/'));

                // Get the target node        
                node = _xpath.SelectSingleNode(xpath, _manager);
            }
            catch (XPathException e)
            {
                methodLog.Except(e);
                methodLog.Log("query:{0}", query);
            }
            catch (ArgumentException e)
            {
                methodLog.Except(e);
                methodLog.Log("query:{0}", query);
            }
            methodLog.Exit();
            return node;
        }

        /// <summary>
        /// Determines the XML element type of the current XmlNode.
        /// </summary>
        /// <param name="xpath">An xpath navigator that will be read to determine the node type.</param>
        /// <returns>A ValueType enum</returns>
        /// <exception cref="ConfigurationException">ConfigurationException</exception>
        private ValueType GetNodeType(XPathNavigator xpath)
        {
            var typeName = xpath.XmlType.Name;
            if (typeName != null)
            {
                switch (typeName.ToLower())
                {
                    case "multistring":
                        return ValueType.PVT_MULTISTRING;
                    case "policystate":
                        return ValueType.PVT_POLICY;
                }
            }

            switch (xpath.XmlType.TypeCode)
            {
                case XmlTypeCode.Boolean:
                    {
                        return ValueType.PVT_BOOLEAN;
                    }
                case XmlTypeCode.UnsignedInt:
                    {
                        return ValueType.PVT_NUMBER;
                    }
                case XmlTypeCode.String:
                    {
                        return ValueType.PVT_STRING;
                    }
                case XmlTypeCode.Base64Binary:
                    {
                        return ValueType.PVT_BINARY;
                    }
                default:
                    {
                        return ValueType.PVT_ERROR;
                    }
            }
        }

        /// <summary>
        /// Gets the node value from the XML element
        /// </summary>
        /// <param name="xpn">The XPath Node</param>
        /// <typeparam name="T">The generic type to convert the element contents.  Usually a string or a bool.</typeparam>
        /// <param name="value">the converted element contents</param>
        /// <returns>true if the generic type was able to be converted, false otherwise.</returns>
        private static bool GetNodeValue<T>(XPathNavigator xpn, ref T value)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.DeepFunctionTrace);
            try
            {
                value = (T)xpn.ValueAs(typeof(T));
                return true;
            }
            catch (FormatException e)
            {
                methodLog.Except(e);
            }
            catch (InvalidCastException e)
            {
                methodLog.Except(e);
            }
            catch (OverflowException e)
            {
                methodLog.Except(e);
            }

            methodLog.Log("value:{0} for type:{1}", xpn.Value, typeof(T).Name);
            return false;
        }

        /// <summary>
        /// Saves the current configuration to the specified XML file.
        /// </summary>
        /// <param name="filename">The file to write the configuration to.</param>
        /// <returns>True if successful, false otherwise</returns>
        /// <exception cref="ConfigurationException">ConfigurationException</exception>
        private bool SaveXmlFile(string filename)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Important, "File:{0}", filename);
            try
            {
                _rwLock.AcquireReaderLock(LockTimeouts.Read);

                XmlWriterSettings xws = new XmlWriterSettings();
                xws.Indent = true;
                xws.IndentChars = " ";
                xws.CloseOutput = true;
                XmlWriter writer = XmlWriter.Create(filename, xws);
                _xpath.WriteSubtree(writer);
                writer.Close();
                return true;
            }
            catch (ArgumentNullException e)
            {
                methodLog.Except(e);
            }
            catch (ApplicationException e)
            {
                // timeout waiting for read lock
                methodLog.Except(e);
            }
            finally
            {
                _rwLock.ReleaseLock();
                methodLog.Exit();
            }

            return false;
        }

        /// <summary>
        /// Reads in an XML configuration document.  Validation against the schema and XML well-formedness still applies.
        /// </summary>
        /// <param name="xmlStream">An XML stream of the config</param>
        /// <exception cref="ConfigurationException">When there are errors with the XML vailidity or other errors</exception>
        private void LoadXmlStream(Stream xmlStream)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Important);

            try
            {
                var reader = XmlReader.Create(xmlStream, _xrs);
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(reader);
                reader.Close();

                // let's increment the object, then pass the increment value in as we've locked
                // down the entire object prior to making this call

                int lastSequence = Interlocked.Increment(ref _sequence);
                SetConfig(lastSequence, xmlDoc);
                methodLog.Exit();
            }
            // thrown only from ValidationType.Schema invalid, caught by outer later
            catch (ArgumentNullException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, string.Format("{0} {1}", Properties.Resources.ConfigMgr_InternalError, e.Message));
            }
            catch (XmlSchemaValidationException e)
            {
                // Validation failed. 
                throw new ConfigurationException(ConfigurationException.ReasonEnum.SchemaValidationFailed, e.Message);
            }
            catch (XmlSchemaException)
            {
                //Internal error - This happens when Schema itself has problem
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, Properties.Resources.ConfigMgr_SchemaIsCorrupt);

            }
            catch (XmlException e)
            {
                // Malformed XML - suggesting that our settings.ValidationType is not ValidationType.XmlSchema
                throw new ConfigurationException(ConfigurationException.ReasonEnum.XmlNotWellFormed, e.Message);
            }
        }

        /// <summary>
        /// Replaces the internal XML configuration document with a new one
        /// </summary>
        /// <param name="sequence">A sequence number (incremeting) to detect any out-of-order XML updates</param>
        /// <param name="xmlDoc">A well-formed XML document that has been validated against the schema.</param>
        /// <exception cref="ConfigurationException">ConfigurationException</exception>
        private void SetConfig(int sequence, XmlDocument xmlDoc)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Important, "Sequence:{0}", sequence);
            try
            {
                _rwLock.AcquireWriterLock(LockTimeouts.Write);

                // check calls against monotonic sequence
                int cacheSequence = Interlocked.Exchange(ref _sequence, _sequence);

                if (sequence != cacheSequence)
                {
                    throw new ConfigurationException(ConfigurationException.ReasonEnum.OutOfSequenceUpdateRejected);
                }

                _xml = xmlDoc;
                _xpath = _xml.CreateNavigator();
                _manager = new XmlNamespaceManager(_xpath.NameTable);
                _manager.AddNamespace(PorticaPrefix, PorticaNamespace);
            }
            catch (ApplicationException)
            {
                // Initialize code ignores LockTimeout status code without any parsing, acting like invalid config or schemavalidation exception.
                throw new ConfigurationException(ConfigurationException.ReasonEnum.LockTimeout, Properties.Resources.ConfigMgr_WriteLockTimeout);
            }
            catch (NullReferenceException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, string.Format("{0} {1}", Properties.Resources.ConfigMgr_InternalError, e.Message));
            }
            catch (ArgumentException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, string.Format("{0} {1}", Properties.Resources.ConfigMgr_InternalError, e.Message));
            }
            finally
            {
                _rwLock.ReleaseLock();
                methodLog.Exit();
            }
        }

        /// <summary>
        /// Writes an event signaling the source of an attempt to load invalid, missing, or
        /// malformed configuration.
        /// </summary>
        /// <param name="logString">message to log</param>
        private void WriteEventInvalidConfig(string logString)
        {
            Obrotro.Portica.EventLog.ObrotroProvider.EventWriteErrorInvalidConfigurationUsed(logString);
        }

        /// <summary>
        /// Writes an event signaling the source of an attempt to load invalid, missing, or
        /// malformed default configuration.
        /// </summary>
        /// <param name="logString">message to log</param>
        private void WriteEventDefaultCfgError(string logString)
        {
            Obrotro.Portica.EventLog.ObrotroProvider.EventWriteErrorDefaultConfigFailure("");
        }

        /// <summary>
        /// A helper to convert a stream to an Xml doc.
        /// 
        /// This will skip XML schema validation.
        /// </summary>
        /// <param name="stream">A stream of the config XML that's already been validated against a schema.</param>
        /// <returns>The XmlDocument containing the XML configuration.</returns>
        /// <exception cref="ConfigurationException">ConfigurationException</exception>
        private XmlDocument ConvertStreamToDoc(Stream stream)
        {
            try
            {
                var reader = XmlReader.Create(stream, _basicXrs);
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(reader);
                reader.Close();
                return xmlDoc;
            }
            catch (ArgumentNullException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, string.Format("{0} {1}", Properties.Resources.ConfigMgr_InternalError, e.Message));
            }
            catch (XmlSchemaValidationException)
            {
                // We won't have been reading with a schema validation reader.
                throw new ConfigurationException(ConfigurationException.ReasonEnum.SchemaValidationFailed);
            }
            catch (XmlSchemaException)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, Properties.Resources.ConfigMgr_SchemaIsCorrupt);
            }
            catch (XmlException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.XmlNotWellFormed, e.Message);
            }
        }

        /// <summary>
        /// Attempt to deserialize the on-disk portion of the configuration, if present.  This portion
        /// provides overrides to the default actual configuration.
        /// </summary>
        /// <returns>True if the on-disk configuration was loaded into doc, false otherwise.</returns>
        private bool GetOnDiskDefaultOverride(ref ConfigurationDocument doc)
        {
            var methodLog = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool success = false;

            if (File.Exists(_defaultConfigPath))
            {
                Stream stream = null;
                try
                {
                    methodLog.Log("Reading on-disk config from: {0}", _defaultConfigPath);

                    // We know the file exists, so we don't have to worry too much about
                    // exceptions occurring of the type "file cannot be found", and of course
                    // we have the necessary permissions.
                    stream = File.Open(_defaultConfigPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    var onDiskDefault = ConvertStreamToDoc(stream);
                    doc.LoadDocument(onDiskDefault);
                    success = true;
                    methodLog.Log("Read successful.");
                }
                catch (ConfigurationException e)
                {
                    methodLog.Log("Ignoring default config override due to error: {0}", e.Reason);
                }
                catch (ArgumentNullException e)
                {
                    methodLog.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (ArgumentOutOfRangeException e)
                {
                    methodLog.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (ArgumentException e)
                {
                    methodLog.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (PathTooLongException e)
                {
                    methodLog.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (DirectoryNotFoundException e)
                {
                    methodLog.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (UnauthorizedAccessException e)
                {
                    methodLog.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (FileNotFoundException e)
                {
                    methodLog.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (NotSupportedException e)
                {
                    methodLog.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (IOException e)
                {
                    methodLog.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                    }
                    
                }
            }
            else
            {
                methodLog.Log("There is no on-disk override present");
            }

            methodLog.Exit("Return: {0}", success);
            return success;
        }

        /// <summary>
        /// Validate the passed XML configuration against the Portica XML schema.
        /// </summary>
        /// <param name="config">A configuration XML string to validate</param>
        private void ValidateConfig(string config)
        {
            try
            {
                using (var reader = XmlReader.Create(new StringReader(config), _xrs))
                {
                    var xmlDoc = new XmlDocument();
                    xmlDoc.Load(reader); 
                }
            }
            catch (ArgumentNullException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, string.Format("{0} {1}", Properties.Resources.ConfigMgr_InternalError, e.Message));
            }
            catch (XmlSchemaValidationException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.SchemaValidationFailed, e.Message);
            }
            catch (XmlSchemaException)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, Properties.Resources.ConfigMgr_SchemaIsCorrupt);

            }
            catch (XmlException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.XmlNotWellFormed, e.Message);
            }
        }
    }
}
