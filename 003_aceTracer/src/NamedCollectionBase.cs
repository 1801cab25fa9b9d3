using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.IO;
using System.Reflection;

using ace.Tracer.Resources;

namespace ace.Tracer
{
    /// <summary>
    /// Provides a base for creating a named collection.
    /// </summary>
    /// <typeparam name="T">The type of the named element.</typeparam>
    public abstract class NamedCollectionBase<T> : IEnumerable<T>, IXmlSerializable
    {

        /// <summary>
        /// Provides an enumerator for enumerating through this
        /// collection.
        /// </summary>
        protected class NamedCollectionEnumerator : IEnumerator<T>
        {
            /// <summary>
            /// Holds a reference to the collection.
            /// </summary>
            private NamedCollectionBase<T> _collection;

            /// <summary>
            /// Holds the current element.
            /// </summary>
            private T _current;

            /// <summary>
            /// Holds the current position.
            /// </summary>
            private int _idx;

            /// <summary>
            /// Initialises a new instance of the <see cref="NamedCollectionEnumerator"/> class.
            /// </summary>
            /// <param name="collection">The collection being enumerated through.</param>
            public NamedCollectionEnumerator(NamedCollectionBase<T> collection)
            {
                _collection = collection;
                _current = default(T);
                // The index is the next key to read; Current is default until the first MoveNext
                // call.
                _idx = 0;
            }

            /// <summary>
            /// Disposes of the object.
            /// </summary>
            public void Dispose()
            {
                _collection = null;
                _current = default(T);
                // After Dispose the collection is null, so calling MoveNext throws.
                _idx = -1;
            }

            /// <summary>
            /// Gets the current element.
            /// </summary>
            public T Current
            {
                get
                {
                    return _current;
                }
            }

            /// <summary>
            /// Gets the current element.
            /// </summary>
            object IEnumerator.Current
            {
                get { return Current; }
            }

            /// <summary>
            /// Moves to the next element.
            /// </summary>
            /// <returns>True if it moved to a new element, otherwise false.</returns>
            public bool MoveNext()
            {
                bool result = false;
                // Counts are read live, so adding or removing items while enumerating changes what
                // is visited and does not throw.
                if (_idx < _collection.InnerKeys.Count)
                {
                    string key = _collection.InnerKeys[_idx];
                    // Reads through the dictionary, which ignores case, so a key stored with
                    // different casing still finds its item.
                    _current = _collection.InnerItems[key];
                    _idx++;
                    result = true;
                }
                else
                {
                    // Current goes back to default once the end is passed.
                    _current = default(T);
                }
                return result;
            }

            /// <summary>
            /// Resets the enumerator.
            /// </summary>
            public void Reset()
            {
                _idx = 0;
                _current = default(T);
            }
        }

        #region Member Variables

        /// <summary>
        /// Holds the size the collection is to be.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Int32 _initialSize;

        /// <summary>
        /// Holds the generics dictionary.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Dictionary<string, T> _items;

        /// <summary>
        /// Holds a list of keys in the collection.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private List<string> _keys;

        #endregion

        #region Constructor, Finalise Code

        /// <summary>
        /// Initialises a new instance of the <see cref="NamedCollectionBase&lt;T&gt;"/> class.
        /// </summary>
        protected NamedCollectionBase() : this(10)
        {

        }

        /// <summary>
        /// Initialises a new instance of the <see cref="NamedCollectionBase&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="count">The initial size of the collection.</param>
        protected NamedCollectionBase(Int32 count)
        {
            // Default size.
            _initialSize = count;
            // The initial size is stored before CreateCollection, which reads it for the list and
            // dictionary capacity.
            CreateCollection();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets a named element.
        /// </summary>
        /// <param name="index">The index of the element.</param>
        /// <returns>The element at the given index.</returns>
        public T this[int index]
        {
            get
            {
                if (index < 0)
                {
                    throw new ArgumentOutOfRangeException("index", Strings.ERR_INDEX_GREATER_ZERO);
                }

                // The range is based on the key list, which holds each key once.
                if (index >= _keys.Count)
                {
                    throw new ArgumentOutOfRangeException("index", Strings.ERR_INDEX_OUT_OF_RANGE);
                }

                string key = _keys[index];
                // A key that is no longer in the dictionary returns default rather than throwing.
                return GetItemByKey(key);
            }
        }

        /// <summary>
        /// Gets a named element.
        /// </summary>
        /// <param name="name">The name of the element.</param>
        /// <returns>The element with the given name.</returns>
        public T this[string name]
        {
            get
            {
                // An unknown name returns default, and a null name makes TryGetValue throw.
                return GetItemByKey(name);
            }
        }

        /// <summary>
        /// Gets the amount of elements in the collection.
        /// </summary>
        public int Count
        {
            get
            {
                return _keys.Count;
            }
        }

        /// <summary>
        /// Gets the inner dictionary.
        /// </summary>
        /// <remarks>Used by the enumerator.</remarks>
        protected Dictionary<string, T>	InnerItems
        {
	        get 
            { 
                return _items; 
            }
        }

        /// <summary>
        /// Gets the list of keys in the collection.
        /// </summary>
        /// <remarks>Used by the enumerator.</remarks>
        protected List<string> InnerKeys
        {
            get
            {
                return _keys;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the name of the element at the given index.
        /// </summary>
        /// <param name="index">The index of the element.</param>
        /// <returns>The name of the element at the given index.</returns>
        public string GetName(int index)
        {
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException("index", Strings.ERR_INDEX_GREATER_ZERO);
            }

            if (index >= _keys.Count)
            {
                throw new ArgumentOutOfRangeException("index", Strings.ERR_INDEX_OUT_OF_RANGE);
            }

            return _keys[index];
        }

        #endregion

        #region Internal, Protected, Private Methods

        /// <summary>
        /// Adds a key and item to the named collection.
        /// </summary>
        /// <param name="key">The name of the key.</param>
        /// <param name="item">The item to be added.</param>
        protected void AddInternal(String key, T item)
        {
            if (key != null)
            {
                // A subclass can veto the add by returning false; nothing is changed then.
                if (OnBeforeAdd(key, item))
                {
                    // Checks the dictionary, which ignores case, so a duplicate key is not added to
                    // the list again; its dictionary entry is overwritten.
                    if (!_items.ContainsKey(key))
                    {
                        _keys.Add(key);
                    }
                    _items[key] = item;

                    OnAfterAdd(key, item);
                }
            }
        }

        /// <summary>
        /// Clears all the elements in the collection.
        /// </summary>
        protected void ClearInternal()
        {
            if (OnBeforeClear())
            {
                // There is no Clear in hashtable.
                CreateCollection();
                OnAfterClear();
            }
        }

        /// <summary>
        /// Gets an element by its name.
        /// </summary>
        /// <param name="key">The name of the element.</param>
        /// <returns>The element.</returns>
        protected T GetItemByKey(String key)
        {
            T item = default(T);
            // A missing key leaves item as default(T) and does not throw.
            _items.TryGetValue(key, out item);
            return item;
        }

        /// <summary>
        /// Gets the XML schema for the collection.
        /// </summary>
        /// <returns>An XML schema.</returns>
        protected virtual XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Provides an event that is triggered after an element is added.
        /// </summary>
        /// <param name="key">The name of the element.</param>
        /// <param name="item">The element that was added.</param>
        protected virtual void OnAfterAdd(string key, T item)
        {

        }

        /// <summary>
        /// Provides an event that is triggered after an all the elements are cleared.
        /// </summary>
        protected virtual void OnAfterClear()
        {

        }

        /// <summary>
        /// Provides an event that is triggered after an element is removed.
        /// </summary>
        /// <param name="key">The name of the element.</param>
        protected virtual void OnAfterRemove(string key)
        {

        }

        /// <summary>
        /// Provides an event that is triggered before an element is added.
        /// </summary>
        /// <param name="key">The name of the element.</param>
        /// <param name="item">The element that was added.</param>
        protected virtual bool OnBeforeAdd(string key, T item)
        {
            return true;
        }

        /// <summary>
        /// Provides an event that is triggered before an all the elements are cleared.
        /// </summary>
        protected virtual bool OnBeforeClear()
        {
            return true;
        }

        /// <summary>
        /// Provides an event that is triggered before an element is removed.
        /// </summary>
        /// <param name="key">The name of the element.</param>
        protected virtual bool OnBeforeRemove(string key)
        {
            return true;
        }

        /// <summary>
        /// Reads an item from the XML stream.
        /// </summary>
        /// <param name="reader">The XML stream to be read from.</param>
        /// <param name="xmlRoot">An XmlRootAttribute that provides the element name for the item.</param>
        /// <param name="itemName">The name of the item.</param>
        /// <param name="typeName">The type of the item.</param>
        /// <returns>The deserialised item.</returns>
        /// <remarks>This method can be overriden for special requirements.</remarks>
        protected virtual T ReadItem(XmlReader reader, XmlRootAttribute xmlRoot, string itemName, string typeName)
        {
            T result = default(T);
            // Set once the serializer has read the element, so it is not stepped past twice.
            bool isRead = false;
            Type type = Type.GetType(typeName);
            if (type != null)
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(type, xmlRoot);
                    object item = serializer.Deserialize(reader);
                    isRead = true;
                    result = (T)item;
                }
                catch (Exception)
                {
                    // Not a serialisable Trace Listener.
                }

                // A value type whose value equals its default is treated as a failed read as well.
                if (object.Equals(result, default(T)))
                {
                    result = CreateInstanceFromType(type);
                }
            }
            // Steps past the element when the serializer did not read it, so the reader is always
            // left on the next node.
            if (!isRead)
            {
                reader.Read();
            }
            return result;
        }

        /// <summary>
        /// Reads an item from the XML stream.
        /// </summary>
        /// <param name="reader">The XML stream to be read from.</param>
        protected virtual void ReadXml(XmlReader reader)
        {
            string endElementName = reader.Name;
            // An empty element has no end tag, so only its start tag is read.
            if (!reader.IsEmptyElement)
            {
                reader.ReadStartElement();

                XmlRootAttribute xmlRoot = new XmlRootAttribute("add");

                // Ends on the first node with the same name as the container element, as in
                // ListenersCollection.ReadXml.
                while (reader.Name != endElementName)
                {
                    bool readNextNode = true;

                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string itemName = reader.GetAttribute("name");
                        string typeName = reader.GetAttribute("type");

                        // Elements without both a name and a type are skipped one node at a time.
                        if (itemName != null && typeName != null)
                        {
                            T value = ReadItem(reader, xmlRoot, itemName, typeName);
                            // ReadItem has already moved the reader past this element, so the
                            // extra Read is skipped.
                            readNextNode = false;

                            // Add this value to the collection.
                            if (!object.Equals(value, default(T)))
                            {
                                AddInternal(itemName, value);
                            }
                        }
                    }

                    if (readNextNode)
                    {
                        reader.Read();
                    }
                }

                reader.ReadEndElement();
            }
            else
            {
                reader.ReadStartElement();
            }
        }

        /// <summary>
        /// Removes an element by its name.
        /// </summary>
        /// <param name="key">The name of the element.</param>
        protected bool RemoveInternal(string key)
        {
            bool result = false;
            if (key != null)
            {
                // The remove hook runs before the dictionary is checked, so it can be called for a
                // key that is not there.
                if (OnBeforeRemove(key) && _items.Remove(key))
                {
                    // Removes every key that matches without regard to case, keeping the list in
                    // line with the dictionary, which also ignores case.
                    _keys.RemoveAll(k => string.Equals(k,key,StringComparison.OrdinalIgnoreCase));
                    OnAfterRemove(key);
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Removes an element by its index.
        /// </summary>
        /// <param name="index">The index of the element.</param>
        protected void RemoveAtInternal(int index)
        {
            // An index outside the range is ignored without raising an error, unlike the indexers.
            if (index >= 0 && index < _keys.Count)
            {
                string key = _keys[index];
                if (OnBeforeRemove(key))
                {
                    _items.Remove(key);
                    // Keys are added once, so removing this position drops the key from the list.
                    _keys.RemoveAt(index);

                    OnAfterRemove(key);
                }
            }
        }

        /// <summary>
        /// Sets the value of a named element.
        /// </summary>
        /// <param name="key">The name of the element.</param>
        /// <param name="item">The new element.</param>
        protected void SetInternal(String key, T item)
        {
            // Bypasses the add and remove hooks, so subclasses are not told about this change.
            if (key != null)
            {
                // Checks the dictionary, which ignores case, so no duplicate key is added here.
                if (!_items.ContainsKey(key))
                {
                    _keys.Add(key);
                }
                _items[key] = item;
            }
        }

        /// <summary>
        /// Writes the all the elements into the XML stream.
        /// </summary>
        /// <param name="writer">The XML stream to be written to.</param>
        /// <remarks>This method can be overriden for special requirements.</remarks>
        protected virtual void WriteXml(XmlWriter writer)
        {
            XmlRootAttribute xmlRoot = new XmlRootAttribute("add");

            for (int i = 0; i < _keys.Count; i++)
            {

                T item = GetItemByKey(_keys[i]);
                // Items stored as default(T) are not written, so they are lost when the file is
                // read back.
                if (!object.Equals(item, default(T)))
                {

                    Type type = item.GetType();

                    bool isWriteSuccessful = false;

                    // Get the XML for the listener.
                    try
                    {
                        // Created in the try, so a type the serializer cannot handle takes the
                        // legacy path below.
                        XmlSerializer serializer = new XmlSerializer(type, xmlRoot);
                        XmlDocument doc = new XmlDocument();

                        // Write the data into a string first.
                        using (StringWriter stringWriter = new StringWriter())
                        {
                            serializer.Serialize(stringWriter, item);

                            stringWriter.Flush();

                            doc.LoadXml(stringWriter.ToString());
                        }

                        writer.WriteStartElement(xmlRoot.ElementName);
                        writer.WriteAttributeString("name", _keys[i]);

                        // A type attribute written by the serializer is kept; without one, the
                        // runtime type is written instead.
                        if (doc.DocumentElement.Attributes["type"] != null)
                        {
                            writer.WriteAttributeString("type", doc.DocumentElement.Attributes["type"].Value);
                        }
                        else
                        {
                            writer.WriteAttributeString("type", type.AssemblyQualifiedName);
                        }

                        XmlNode node = doc.SelectSingleNode("/" + xmlRoot.ElementName);
                        if (node.HasChildNodes)
                        {
                            foreach (XmlNode childNode in node.ChildNodes)
                            {
                                XPathNavigator childNav = childNode.CreateNavigator();
                                writer.WriteNode(childNav, false);
                            }
                        }

                        writer.WriteEndElement();
                        // Only set when the whole element is written; a failure part way through
                        // may have already written a start element before the fallback runs.
                        isWriteSuccessful = true;
                    }
                    catch (Exception)
                    {
                        //XML Write for listener failed
                    }

                    if (!isWriteSuccessful)
                    {
                        // Legacy trace listener. Doesn't serialise very well.
                        writer.WriteStartElement(xmlRoot.ElementName);
                        writer.WriteAttributeString("name", _keys[i]);
                        writer.WriteAttributeString("type", type.AssemblyQualifiedName);
                        writer.WriteEndElement();
                    }
                }
            }
        }
        /// <summary>
        /// Creates the items and keys collection.
        /// </summary>
        private void CreateCollection()
        {
            _keys = new List<String>(_initialSize);
            // Keys ignore case here, but the list keeps the casing they were added with.
            _items = new Dictionary<string, T>(_initialSize, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates a new instance of an object by its type.
        /// </summary>
        /// <param name="type">The type of the object.</param>
        /// <returns>A new instance of the object.</returns>
        protected static T CreateInstanceFromType(Type type)
        {
            T value = default(T);
            Assembly assembly = type.Assembly;
            // The instance is created only to check its type; a second instance is created and
            // returned.
            object instance = assembly.CreateInstance(type.FullName);
                    
            // A type that does not implement T gives default rather than throwing.
            if (instance is T)
            {
                value = (T)assembly.CreateInstance(type.FullName);
            }
            return value;
        }

        /// <summary>
        /// Creates a new instance of an object by its type name.
        /// </summary>
        /// <param name="typeName">The type name of the object.</param>
        /// <returns>A new instance of the object.</returns>
        protected static T CreateInstanceFromTypeName(string typeName)
        {
            Type type = Type.GetType(typeName);
            // A type name that cannot be resolved gives null, so the next call throws a
            // NullReferenceException.
            return CreateInstanceFromType(type);
        }

        #endregion

        #region IEnumerable<T> Members

        /// <summary>
        /// Gets an enumerator for this collection.
        /// </summary>
        /// <returns>An enumerator.</returns>
        public IEnumerator<T> GetEnumerator()
        {
            return new NamedCollectionEnumerator(this);
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion

        #region IXmlSerializable Members


        XmlSchema IXmlSerializable.GetSchema()
        {
            return GetSchema();
        }


        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            ReadXml(reader);
        }


        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            WriteXml(writer);
        }

        #endregion
    }
}
