/*
 * Wraps a schema-validating XmlReader built from the given TextReader and schema, and forwards
 * every XmlReader member to it. Validation runs inside the inner reader as it reads. Each error is
 * reported to OnValidationEvent, which drops warnings and errors tied to the skipped name, and
 * throws for the rest. A non-skipped error therefore surfaces as an XmlSchemaValidationException
 * thrown out of Read or another reading call. Closing or disposing this reader closes the inner
 * reader and, through CloseInput, the TextReader too.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace Obrotro.Utils.Xml
{
    /// <summary>
    /// A schema-validating reader that lets through the validation errors about one attribute name
    /// (the Type members of extension parameters) and throws XmlSchemaValidationException for all the others.
    /// The schema type information of each node is passed through (SchemaInfo), so that a document loaded
    /// from it stays typed.
    /// </summary>
    public class SkipTypeValidatingReader : XmlReader
    {
        private readonly XmlReader _reader;
        private readonly string _skipName;

        public SkipTypeValidatingReader(TextReader xml, string skipName, string ns, XmlReader schema)
        {
            _skipName = skipName;

            var settings = new XmlReaderSettings();
            settings.Schemas.Add(ns, schema);
            settings.ValidationType = ValidationType.Schema;
            settings.IgnoreWhitespace = true;
            // With CloseInput, closing the inner reader also closes the TextReader passed in, so
            // the caller should not use it again.
            settings.CloseInput = true;
            // With a handler attached, the validating reader reports errors here instead of
            // throwing them itself. Whether reading stops is decided below.
            settings.ValidationEventHandler += OnValidationEvent;

            _reader = XmlReader.Create(xml, settings);
        }

        private void OnValidationEvent(object sender, ValidationEventArgs e)
        {
            // Warnings are always ignored; only errors can end in a throw.
            if (e.Severity == XmlSeverityType.Warning)
            {
                return;
            }

            // Skips the error when the inner reader is positioned on an attribute whose local name
            // equals _skipName.
            if (_reader != null && _reader.NodeType == XmlNodeType.Attribute && _reader.LocalName == _skipName)
            {
                return;
            }

            // Also skips any error whose message contains the name in single quotes. This is a
            // text match, so it applies to any error that quotes that name, not only attribute
            // errors.
            if (e.Message != null && e.Message.Contains("'" + _skipName + "'"))
            {
                return;
            }

            // An error that already carries an XmlSchemaValidationException is rethrown as that
            // same object, keeping its line and position details. Any other error is wrapped with
            // its message.
            var validationException = e.Exception as XmlSchemaValidationException;
            if (validationException != null)
            {
                throw validationException;
            }
            throw new XmlSchemaValidationException(e.Message, e.Exception);
        }

        public override IXmlSchemaInfo SchemaInfo { get { return _reader.SchemaInfo; } }
        public override XmlNodeType NodeType { get { return _reader.NodeType; } }
        public override string LocalName { get { return _reader.LocalName; } }
        public override string Name { get { return _reader.Name; } }
        public override string NamespaceURI { get { return _reader.NamespaceURI; } }
        public override string Prefix { get { return _reader.Prefix; } }
        public override bool HasValue { get { return _reader.HasValue; } }
        public override string Value { get { return _reader.Value; } }
        public override int Depth { get { return _reader.Depth; } }
        public override string BaseURI { get { return _reader.BaseURI; } }
        public override bool IsEmptyElement { get { return _reader.IsEmptyElement; } }
        public override bool IsDefault { get { return _reader.IsDefault; } }
        public override int AttributeCount { get { return _reader.AttributeCount; } }
        public override bool EOF { get { return _reader.EOF; } }
        public override ReadState ReadState { get { return _reader.ReadState; } }
        public override XmlNameTable NameTable { get { return _reader.NameTable; } }
        public override XmlReaderSettings Settings { get { return _reader.Settings; } }
        public override Type ValueType { get { return _reader.ValueType; } }
        public override string XmlLang { get { return _reader.XmlLang; } }
        public override XmlSpace XmlSpace { get { return _reader.XmlSpace; } }
        public override char QuoteChar { get { return _reader.QuoteChar; } }

        public override string GetAttribute(string name) { return _reader.GetAttribute(name); }
        public override string GetAttribute(string name, string namespaceURI) { return _reader.GetAttribute(name, namespaceURI); }
        public override string GetAttribute(int i) { return _reader.GetAttribute(i); }
        public override bool MoveToAttribute(string name) { return _reader.MoveToAttribute(name); }
        public override bool MoveToAttribute(string name, string ns) { return _reader.MoveToAttribute(name, ns); }
        public override void MoveToAttribute(int i) { _reader.MoveToAttribute(i); }
        public override bool MoveToFirstAttribute() { return _reader.MoveToFirstAttribute(); }
        public override bool MoveToNextAttribute() { return _reader.MoveToNextAttribute(); }
        public override bool MoveToElement() { return _reader.MoveToElement(); }
        public override bool ReadAttributeValue() { return _reader.ReadAttributeValue(); }
        /// <summary>
        /// Each Read advances the validating reader, so this is where a validation error that was
        /// not skipped is thrown to the caller.
        /// </summary>
        public override bool Read() { return _reader.Read(); }
        public override string LookupNamespace(string prefix) { return _reader.LookupNamespace(prefix); }
        public override void ResolveEntity() { _reader.ResolveEntity(); }

        public override void Close() { _reader.Close(); }

        /// <summary>
        /// Disposing the inner reader also closes the TextReader, because CloseInput is set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _reader.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
