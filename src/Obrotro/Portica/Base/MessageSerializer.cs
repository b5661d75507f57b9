/*
 * Turns messages into length-prefixed frames and back using reflection, with no code per message
 * class. ToFrame writes the header, then passes each field that GetMessageFields yields to
 * WriteValue. ReadFrame pulls the prefix and the payload off a stream with ReadExactly and hands
 * the payload to FromPayload, which gets an instance from Message.Create and fills the same fields
 * through ReadValue. The format holds only while both ends walk fields in the same order and
 * WriteValue and ReadValue stay exact mirrors, so a type added to one must be added to the other.
 * No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The one serializer of every message class. A frame is a little-endian Int32 length followed by that
    /// many bytes: the message type id, the LinkedId, then each instance field of the subclass (base-most
    /// class first, each class's fields in ordinal name order). Supported field types: bool, byte, short,
    /// int, uint, long, ulong, string, enums, arrays of these and structs made of these.
    /// A named pipe on Mono has no message mode, so the length prefix keeps the message boundaries.
    /// </summary>
    internal static class MessageSerializer
    {
        #region Public Methods
        /// <summary>
        /// Serializes the message into one length-prefixed frame.
        /// </summary>
        public static byte[] ToFrame(Message message)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                // A placeholder for the length prefix, overwritten once the size of the whole
                // frame is known.
                writer.Write(0);
                writer.Write(message.MessageType);
                writer.Write(message.LinkedId);
                foreach (FieldInfo field in GetMessageFields(message.GetType()))
                {
                    WriteValue(writer, field.FieldType, field.GetValue(message));
                }
                writer.Flush();

                byte[] frame = stream.ToArray();
                // The prefix counts only what follows it: a message with no subclass fields gives
                // a 12-byte frame whose prefix is 8.
                BitConverter.GetBytes(frame.Length - 4).CopyTo(frame, 0);
                return (frame);
            }
        }

        /// <summary>
        /// Builds the message of a frame's payload (the bytes after the length prefix) as the registered subtype.
        /// </summary>
        public static Message FromPayload(byte[] payload, Message buffer)
        {
            using (MemoryStream stream = new MemoryStream(payload))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                int messageType = reader.ReadInt32();
                int linkedId = reader.ReadInt32();
                // Create returns a clone of the registered prototype; for an unknown type id it
                // returns the caller's buffer, or a new Message if that is null.
                Message message = Message.Create(messageType, linkedId, buffer);
                // For a plain Message only the header is taken, and any field bytes left in the
                // payload are ignored.
                if (message.GetType() != typeof(Message))
                {
                    foreach (FieldInfo field in GetMessageFields(message.GetType()))
                    {
                        field.SetValue(message, ReadValue(reader, field.FieldType));
                    }
                }
                return (message);
            }
        }

        /// <summary>
        /// Reads one frame from the stream; null at the end of the stream.
        /// </summary>
        public static Message ReadFrame(Stream stream, Message buffer)
        {
            byte[] lengthBytes = ReadExactly(stream, 4);
            if (lengthBytes == null)
            {
                return (null);
            }
            // A zero length yields an empty payload without reading. End of stream partway through
            // either read returns null, just as it does at a frame boundary.
            byte[] payload = ReadExactly(stream, BitConverter.ToInt32(lengthBytes, 0));
            if (payload == null)
            {
                return (null);
            }
            return (FromPayload(payload, buffer));
        }
        #endregion
        #region Helpers
        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                // Stream.Read may return fewer bytes than asked, so the loop keeps reading until
                // the count is met.
                int read = stream.Read(bytes, offset, count - offset);
                if (read <= 0)
                {
                    return (null);
                }
                offset += read;
            }
            return (bytes);
        }

        private static IEnumerable<FieldInfo> GetMessageFields(Type type)
        {
            Stack<Type> hierarchy = new Stack<Type>();
            // Collects the class chain up to but not including Message, whose type and LinkedId
            // already go out as the header; popping the stack yields the base-most class first.
            for (Type t = type; t != null && t != typeof(Message) && t != typeof(object); t = t.BaseType)
            {
                hierarchy.Push(t);
            }
            return (hierarchy.SelectMany(t => GetDeclaredFields(t)));
        }

        private static IEnumerable<FieldInfo> GetDeclaredFields(Type type)
        {
            // Public and nonpublic instance fields are both taken, so values kept behind
            // properties travel too. Sorting by name gives both ends the same order whatever order
            // reflection returns, so renaming a field can move it on the wire.
            return (type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .OrderBy(f => f.Name, StringComparer.Ordinal));
        }

        private static void WriteValue(BinaryWriter writer, Type type, object value)
        {
            // Enums are tested first because they are non-primitive value types and would
            // otherwise fall into the struct branch. Every enum takes 8 bytes whatever its
            // underlying type, so ModalDialogTopic.LicensingError is written as the Int64 1.
            if (type.IsEnum)
            {
                writer.Write(Convert.ToInt64(value));
            }
            else if (type == typeof(bool))
            {
                writer.Write((bool)value);
            }
            else if (type == typeof(byte))
            {
                writer.Write((byte)value);
            }
            else if (type == typeof(short))
            {
                writer.Write((short)value);
            }
            else if (type == typeof(int))
            {
                writer.Write((int)value);
            }
            else if (type == typeof(uint))
            {
                writer.Write((uint)value);
            }
            else if (type == typeof(long))
            {
                writer.Write((long)value);
            }
            else if (type == typeof(ulong))
            {
                writer.Write((ulong)value);
            }
            else if (type == typeof(string))
            {
                // A presence flag keeps null apart from the empty string: null is the single byte
                // 0, while "ab" is 1, then the length byte 2, then two UTF-8 bytes.
                writer.Write(value != null);
                if (value != null)
                {
                    writer.Write((string)value);
                }
            }
            else if (type.IsArray)
            {
                Array array = (Array)value;
                // -1 marks a null array; a byte[3] becomes the Int32 3 followed by its three
                // bytes, written in one call.
                writer.Write(array == null ? -1 : array.Length);
                if (array != null)
                {
                    Type elementType = type.GetElementType();
                    if (elementType == typeof(byte))
                    {
                        writer.Write((byte[])array);
                    }
                    else
                    {
                        foreach (object element in array)
                        {
                            WriteValue(writer, elementType, element);
                        }
                    }
                }
            }
            else if (type.IsValueType && !type.IsPrimitive)
            {
                // Structs are written field by field in the same name order, recursing into nested
                // structs and arrays.
                foreach (FieldInfo field in GetDeclaredFields(type))
                {
                    WriteValue(writer, field.FieldType, field.GetValue(value));
                }
            }
            else
            {
                throw new NotSupportedException("Message field type not supported: " + type.FullName);
            }
        }

        private static object ReadValue(BinaryReader reader, Type type)
        {
            // Every branch must consume exactly what the matching WriteValue branch produced, or
            // all later fields are read from the wrong offset; an enum therefore reads 8 bytes.
            if (type.IsEnum)
            {
                return (Enum.ToObject(type, reader.ReadInt64()));
            }
            if (type == typeof(bool))
            {
                return (reader.ReadBoolean());
            }
            if (type == typeof(byte))
            {
                return (reader.ReadByte());
            }
            if (type == typeof(short))
            {
                return (reader.ReadInt16());
            }
            if (type == typeof(int))
            {
                return (reader.ReadInt32());
            }
            if (type == typeof(uint))
            {
                return (reader.ReadUInt32());
            }
            if (type == typeof(long))
            {
                return (reader.ReadInt64());
            }
            if (type == typeof(ulong))
            {
                return (reader.ReadUInt64());
            }
            if (type == typeof(string))
            {
                return (reader.ReadBoolean() ? reader.ReadString() : null);
            }
            if (type.IsArray)
            {
                int length = reader.ReadInt32();
                // A negative length, as written for a null array, restores null.
                if (length < 0)
                {
                    return (null);
                }
                Type elementType = type.GetElementType();
                if (elementType == typeof(byte))
                {
                    return (reader.ReadBytes(length));
                }
                Array array = Array.CreateInstance(elementType, length);
                for (int i = 0; i < length; i++)
                {
                    array.SetValue(ReadValue(reader, elementType), i);
                }
                return (array);
            }
            if (type.IsValueType && !type.IsPrimitive)
            {
                // CreateInstance gives a boxed default struct; SetValue changes that box, which is
                // then returned with its fields filled.
                object value = Activator.CreateInstance(type);
                foreach (FieldInfo field in GetDeclaredFields(type))
                {
                    field.SetValue(value, ReadValue(reader, field.FieldType));
                }
                return (value);
            }
            throw new NotSupportedException("Message field type not supported: " + type.FullName);
        }
        #endregion
    }
}
