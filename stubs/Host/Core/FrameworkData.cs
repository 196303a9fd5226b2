// Stand-in for the host's entity and serialization base types (Brarovo.Framework.Data, Brarovo.Framework.Xml, Brarovo.Framework.Common.XmlSerialization).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Brarovo.Framework.Data
{
    public interface IWithId<out T>
    {
        T Id { get; }
    }

    /// <summary>A stored entity.</summary>
    public interface IEntity
    {
    }

    /// <summary>Base of stored entities: a Guid id, a new one for each new entity.</summary>
    public abstract class Entity : IEntity, IWithId<Guid>
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }

    /// <summary>Marks a member that is not persisted.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
    public sealed class TransientAttribute : Attribute
    {
    }

    /// <summary>A dictionary the XmlSerializer can write and read (item/key/value elements).</summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));
            var wasEmpty = reader.IsEmptyElement;
            reader.Read();
            if (wasEmpty)
            {
                return;
            }

            reader.MoveToContent();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");
                reader.ReadStartElement("key");
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("value");
                var value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                this[key] = value;
                reader.ReadEndElement();
                reader.MoveToContent();
            }

            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));
            foreach (var pair in this)
            {
                writer.WriteStartElement("item");
                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, pair.Key);
                writer.WriteEndElement();
                writer.WriteStartElement("value");
                valueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}

namespace Brarovo.Framework.Xml
{
    /// <summary>A TimeSpan the XmlSerializer writes as its xsd:duration text.</summary>
    [TypeConverter(typeof(SerializableTimeSpanConverter))]
    public struct SerializableTimeSpan
    {
        private TimeSpan value;

        public SerializableTimeSpan(TimeSpan value)
        {
            this.value = value;
        }

        [XmlText]
        public string Text
        {
            get { return XmlConvert.ToString(value); }
            set { this.value = string.IsNullOrEmpty(value) ? TimeSpan.Zero : XmlConvert.ToTimeSpan(value); }
        }

        public static implicit operator TimeSpan(SerializableTimeSpan timeSpan)
        {
            return timeSpan.value;
        }

        public static implicit operator SerializableTimeSpan(TimeSpan timeSpan)
        {
            return new SerializableTimeSpan(timeSpan);
        }

        public override string ToString()
        {
            return value.ToString();
        }
    }

    public sealed class SerializableTimeSpanConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var text = value as string;
            if (text != null)
            {
                return new SerializableTimeSpan(TimeSpan.Parse(text, CultureInfo.InvariantCulture));
            }

            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is SerializableTimeSpan)
            {
                return ((TimeSpan)(SerializableTimeSpan)value).ToString("c", CultureInfo.InvariantCulture);
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}

namespace Brarovo.Framework.Common.XmlSerialization.DeserializationContexts
{
    /// <summary>Resolves references while server entities are read.</summary>
    public interface IDeserializationContext
    {
    }
}
