/*
 * Holds one value in two forms, as an object and as DataContractSerializer XML text. The typed
 * constructor serializes at once, GetTyped deserializes lazily from the text and caches the
 * object, and ClearData and CopyTo reset or copy both forms together.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

using Brarovo.Framework.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Async
{
    /// <summary>
    /// Base class that helps storing data that are represented by xml-serializable classes 
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "False alarm, it is a database entity")]
    public abstract class StoredAsXml : Entity, IStoredAsXml
    {
        /// <summary>
        /// Serialized form; it stays null until a non-null value reaches the constructor or CopyTo
        /// copies it in.
        /// </summary>
        protected string xml;

        /// <summary>
        /// Cached object form, marked Transient unlike xml; GetTyped rebuilds it from xml when it
        /// is null.
        /// </summary>
        [Transient]
        protected object rawValue;

        protected StoredAsXml()
        {
        }

        protected StoredAsXml(object typedValue)
        {
            rawValue = typedValue;
            // A null value leaves both fields null, so IsMaterialized stays false.
            if (rawValue != null)
            {
                var serializer = new DataContractSerializer(typedValue.GetType());

                using (var stringWriter = new StringWriter())
                {
                    using (var writer = new XmlTextWriter(stringWriter))
                    {
                        serializer.WriteObject(writer, typedValue);
                        xml = stringWriter.ToString();
                    }
                }
            }
        }

        public T GetTyped<T>()
        {
            // Deserializes only when no object is cached. Later calls return the cached object
            // even with another T, and the cast can then throw.
            if (rawValue == null && xml != null)
            {
                var deserializer = new DataContractSerializer(typeof(T));
                using (var stringReader = new StringReader(xml))
                {
                    using (var reader = new XmlTextReader(stringReader))
                    {
                        rawValue = deserializer.ReadObject(reader);
                    }
                }
            }
            return (T)rawValue;
        }

        public bool IsMaterialized
        {
            get
            {
                return !string.IsNullOrEmpty(xml);
            }
        }

        public virtual void ClearData()
        {
            xml = null;
            rawValue = null;
        }

        public virtual void CopyTo(StoredAsXml another)
        {
            if (another == null)
            {
                throw new ArgumentException("Another");
            }
            another.Id = Id;
            another.rawValue = rawValue;
            another.xml = xml;
        }
    }
}
