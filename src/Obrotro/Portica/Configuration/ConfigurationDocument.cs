using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// A configuration as a list of value paths ("/Portica/Section/Name") and their values, in document order.
    /// Values are the element text; a multi-string is the list of its &lt;value&gt; children.
    /// Documents are overlaid with Merge and serialised again with CreateXml.
    /// </summary>
    public class ConfigurationDocument
    {
        private const string MultiStringValueName = "value";

        private readonly List<string> _paths = new List<string>();
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);

        public void Set(string path, string value)
        {
            SetValue(path, value ?? string.Empty);
        }

        public void Set(string path, uint value)
        {
            SetValue(path, value.ToString(CultureInfo.InvariantCulture));
        }

        public void Set(string path, bool value)
        {
            // xs:boolean only accepts the lower case forms
            SetValue(path, value ? "true" : "false");
        }

        /// <summary>
        /// Returns the text value at path, or null if the document holds no single value there.
        /// </summary>
        public string GetValue(string path)
        {
            object value;
            if (_values.TryGetValue(Normalize(path), out value))
            {
                return value as string;
            }
            return null;
        }

        /// <summary>
        /// Adds every value of the document (paths relative to its root element) to this one.
        /// </summary>
        public void LoadDocument(XmlDocument document)
        {
            if (document == null || document.DocumentElement == null)
            {
                return;
            }

            foreach (XmlNode child in document.DocumentElement.ChildNodes)
            {
                Load(child as XmlElement, string.Empty);
            }
        }

        /// <summary>
        /// Overlays the values of update onto this document: present paths are replaced, new ones appended.
        /// </summary>
        public void Merge(ConfigurationDocument update)
        {
            foreach (string path in update._paths)
            {
                SetValue(path, update._values[path]);
            }
        }

        /// <summary>
        /// Serialises the document under a root element in the given namespace.
        /// </summary>
        public string CreateXml(string root, string ns)
        {
            var document = new XmlDocument();
            XmlElement rootElement = document.CreateElement(root, ns);
            document.AppendChild(rootElement);

            foreach (string path in _paths)
            {
                XmlElement element = rootElement;
                foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    element = GetOrAddChild(element, name, ns);
                }

                var values = _values[path] as string[];
                if (values != null)
                {
                    foreach (string value in values)
                    {
                        XmlElement valueElement = document.CreateElement(MultiStringValueName, ns);
                        valueElement.InnerText = value;
                        element.AppendChild(valueElement);
                    }
                }
                else
                {
                    element.InnerText = (string)_values[path];
                }
            }

            return document.OuterXml;
        }

        private void Load(XmlElement element, string parentPath)
        {
            if (element == null)
            {
                return;
            }

            string path = parentPath + "/" + element.LocalName;
            var children = new List<XmlElement>();
            bool allValues = true;
            foreach (XmlNode node in element.ChildNodes)
            {
                var child = node as XmlElement;
                if (child != null)
                {
                    children.Add(child);
                    allValues &= child.LocalName == MultiStringValueName;
                }
            }

            if (children.Count == 0)
            {
                SetValue(path, element.InnerText);
            }
            else if (allValues)
            {
                SetValue(path, children.ConvertAll(c => c.InnerText).ToArray());
            }
            else
            {
                foreach (XmlElement child in children)
                {
                    Load(child, path);
                }
            }
        }

        private void SetValue(string path, object value)
        {
            path = Normalize(path);
            if (!_values.ContainsKey(path))
            {
                _paths.Add(path);
            }
            _values[path] = value;
        }

        private static string Normalize(string path)
        {
            return path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path;
        }

        private static XmlElement GetOrAddChild(XmlElement parent, string name, string ns)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                var child = node as XmlElement;
                if (child != null && child.LocalName == name)
                {
                    return child;
                }
            }

            XmlElement added = parent.OwnerDocument.CreateElement(name, ns);
            parent.AppendChild(added);
            return added;
        }
    }
}
