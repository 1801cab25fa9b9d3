using System;
using System.Collections.Generic;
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
    /// Provides a list of trace listeners.
    /// </summary>
    [Serializable]
    [XmlRoot("listeners")]
    public class ListenersCollection : IXmlSerializable
    {
        /// <summary>
        /// Holds the inner items array.
        /// </summary>
        private ITraceListener[] _listeners;

        /// <summary>
        /// Initialises a new instance of the <see cref="ListenersCollection"/> class.
        /// </summary>
        public ListenersCollection()
        {
            // Starts empty rather than null, so Count and the loops work before anything is added.
            _listeners = new ITraceListener[0];
        }

        /// <summary>
        /// Gets a specific listener at the specific index.
        /// </summary>
        /// <param name="index">The index of the listener.</param>
        /// <returns>The listener at the specified index.</returns>
        public ITraceListener this[int index]
        {
            get
            {
                if (index < 0)
                {
                    throw new ArgumentOutOfRangeException("index", Strings.ERR_INDEX_GREATER_ZERO);
                }
                if (index >= _listeners.Length)
                {
                    throw new ArgumentOutOfRangeException("index", Strings.ERR_INDEX_OUT_OF_RANGE);
                }
                return _listeners[index];
            }
        }

        /// <summary>
        /// Gets the amount of listeners in the list.
        /// </summary>
        public int Count
        {
            get
            {
                return _listeners.Length;
            }
        }

        /// <summary>
        /// Adds a new listener to the list.
        /// </summary>
        /// <param name="listener">The listener to add.</param>
        /// <returns>The new index of the listener.</returns>
        public int Add(ITraceListener listener)
        {
            // Get the old array and size.
            ITraceListener[] oldListeners = _listeners;
            // Each Add copies the whole array into a new one that is one longer, so adding n
            // listeners costs O(n²) copies.
            int size = oldListeners.Length;

            // Re-allocate
            _listeners = new ITraceListener[size + 1];
            oldListeners.CopyTo(_listeners, 0);

            // Remove the old array.
            oldListeners = null;

            // Set the new index, and return the position.
            _listeners[size] = listener;
            // The index returned is the old length, which is the slot the listener was stored in.
            return size;
        }

        /// <summary>
        /// Finds a listener by its name.
        /// </summary>
        /// <param name="listenerName">The name of the listener.</param>
        /// <returns>The requested listener, if found, otherwise null.</returns>
        public ITraceListener FindByName(String listenerName)
        {
            ITraceListener result = null;

            for (int i = 0; i < _listeners.Length; i++)
            {
                // Names are compared without regard to case, and null entries are skipped.
                if (_listeners[i] != null && String.Compare(_listeners[i].Name, listenerName, true) == 0)
                {
                    result = _listeners[i];
                    // Pushing the loop counter to the end stops the loop, so the first match wins
                    // when names repeat.
                    i = _listeners.Length;
                }
            }

            return result;
        }

        /// <summary>
        /// Finds a listener by its index name.
        /// </summary>
        /// <param name="listenerName">The name of the listener.</param>
        /// <returns>The index of the listener.</returns>
        public Int32 IndexOf(String listenerName)
        {
            Int32 result = -1;

            for (int i = 0; i < _listeners.Length; i++)
            {
                if (_listeners[i] != null && String.Compare(_listeners[i].Name, listenerName, true) == 0)
                {
                    result = i;
                    // Stops at the first match; -1 means no listener had that name.
                    i = _listeners.Length;
                }
            }

            return result;
        }

        /// <summary>
        /// Removes a listener by its index.
        /// </summary>
        /// <param name="index">The index of the listener.</param>
        public void RemoveAt(int index)
        {
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException("index", Strings.ERR_INDEX_GREATER_ZERO);
            }
            if (index >= _listeners.Length)
            {
                throw new ArgumentOutOfRangeException("index", Strings.ERR_INDEX_OUT_OF_RANGE);
            }

            // Get the old array.
            ITraceListener[] oldListeners = _listeners;

            // Re-allocate the new array
            _listeners = new ITraceListener[oldListeners.Length - 1];

            // Copy the first half.
            if (index > 0)
            {
                Array.Copy(oldListeners, 0, _listeners, 0, index);
            }

            // Copy the second half.
            if (index < _listeners.Length)
            {
                Array.Copy(oldListeners, index + 1, _listeners, index, oldListeners.Length - (index + 1));
            }
        }

        /// <summary>
        /// Removes a listener by its name.
        /// </summary>
        /// <param name="listenerName">The name of the listener.</param>
        /// <returns>True If the removal was successful, otherwise False.</returns>
        public bool RemoveByName(String listenerName)
        {
            bool result = false;
            int j = 0;

            // Compact the array, dropping blanks and matching listeners.
            for (int i = 0; i < _listeners.Length; i++)
            {
                // This also drops null entries, so the method can return true when no name matched
                // but nulls were removed.
                if (_listeners[i] != null && String.Compare(_listeners[i].Name, listenerName, true) != 0)
                {
                    _listeners[j] = _listeners[i];
                    j++;
                }
            }

            // Re-allocate to the new array size.
            if (j < _listeners.Length)
            {
                // The array was compacted in place first, so this only trims the tail that is no
                // longer used.
                Array.Resize(ref _listeners, j);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Calls the OnTraceException method for all the trace listeners.
        /// </summary>
        /// <param name="level">The level of the message.</param>
        /// <param name="stackLevel">The stacklevel of the message.</param>
        /// <param name="indent">The indent of the message.</param>
        /// <param name="ex">A System.Exception representing the exception.</param>
        /// <param name="topException">A Boolean representing whether this is the Root Exception of a possible chain.</param>
        internal void CallOnTraceException(int level, int stackLevel, int indent, Exception ex, bool topException)
        {
            if (_listeners != null)
            {
                for (int i = 0; i < _listeners.Length; i++)
                {
                    if (_listeners[i] != null)
                    {
                        // Only the top exception of a chain goes to every listener; the inner
                        // exceptions go only to listeners that ask for recursive calls.
                        if (topException || _listeners[i].CallRecursiveOnExceptions)
                        {
                            // An exception thrown by one listener stops the loop, so the later
                            // listeners are not called.
                            _listeners[i].OnTraceException(level, stackLevel, indent, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calls the OnTraceMessage method for all the trace listeners.
        /// </summary>
        /// <param name="type">The type of the message.</param>
        /// <param name="level">The level of the message.</param>
        /// <param name="indent">The indent of the message.</param>
        /// <param name="text">The text of the message.</param>
        internal void CallOnTraceMessage(MessageType type, int level, int indent, string text)
        {
            if (_listeners != null)
            {
                for (int i = 0; i < _listeners.Length; i++)
                {
                    if (_listeners[i] != null)
                    {
                        _listeners[i].OnTraceMessage(type, level, indent, text);
                    }
                }
            }
        }

        #region IXmlSerializable Members

        /// <summary>
        /// Gets the schema of the serialised object.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Deserialises a XML stream into the current object.
        /// </summary>
        /// <param name="reader">The XML reader to be read.</param>
        public void ReadXml(XmlReader reader)
        {
            const string ADD_ELEMENT_NAME = "add";

            List<ITraceListener> listeners = new List<ITraceListener>(20);
            // The name of the enclosing element ends the loop, so a nested element with the same
            // name would end it too.
            string endElementName = reader.Name;
            // An empty element has no end tag: reading past it must not wait for one.
            bool isEmpty = reader.IsEmptyElement;

            reader.ReadStartElement();

            XmlRootAttribute xmlRoot = new XmlRootAttribute(ADD_ELEMENT_NAME);

            // If the end element is never reached, reader.Name eventually becomes empty and the
            // loop keeps reading.
            while (!isEmpty && reader.Name != endElementName)
            {
                string typeName = reader.GetAttribute("type");
                string name = reader.GetAttribute("name");

                if (typeName != null)
                {
                    // Set once the serializer has read the add element, so it is not stepped past twice.
                    bool isRead = false;
                    try
                    {
                        ITraceListener listener = null;
                        // A type that cannot be resolved gives null, and using it then throws; the
                        // outer catch skips the element.
                        Type type = Type.GetType(typeName);

                        try
                        {
                            XmlSerializer serializer = new XmlSerializer(type, xmlRoot);
                            // The serializer reads the whole add element when it succeeds, so no
                            // extra Read is needed, even when the object read is no listener.
                            object item = serializer.Deserialize(reader);
                            isRead = true;
                            listener = item as ITraceListener;
                        }
                        catch (Exception)
                        {
                            // Not a deserialisable listener.
                        }

                        if (listener == null)
                        {
                            // Falls back to the type's parameterless constructor when the element
                            // cannot be deserialised as a listener.
                            Assembly assembly = type.Assembly;
                            listener = assembly.CreateInstance(type.FullName) as ITraceListener;
                            // Throws when the created object is not an ITraceListener; the outer
                            // catch then steps past the element unless the serializer has read it.
                            listener.Name = name;
                            // The serializer did not read this element, so step past it.
                            reader.Read();
                        }
                        else if (listener.Name == null)
                        {
                            // The serializer maps no name attribute for this type.
                            listener.Name = name;
                        }

                        // Keep the listener if one was created.
                        if (listener != null)
                        {
                            listeners.Add(listener);
                        }
                    }
                    catch (Exception)
                    {
                        // Failed to read, next element.
                        if (!isRead)
                        {
                            reader.Read();
                        }
                    }
                }
                else
                {
                    reader.Read();
                }
            }

            if (!isEmpty)
            {
                reader.ReadEndElement();
            }

            // Replaces the whole list, so listeners added before this call are discarded.
            _listeners = listeners.ToArray();
        }

        /// <summary>
        /// Serialise this object to an XML stream.
        /// </summary>
        /// <param name="writer">The XML writer to be written to.</param>
        public void WriteXml(XmlWriter writer)
        {
            const string ADD_ELEMENT_NAME = "add";
            XmlRootAttribute xmlRoot = new XmlRootAttribute(ADD_ELEMENT_NAME);

            for (int i = 0; i < _listeners.Length; i++)
            {
                if (_listeners[i] != null)
                {
                    Type type = _listeners[i].GetType();
                    string name = _listeners[i].Name;
                    XmlSerializer serializer = new XmlSerializer(type, xmlRoot);

                    // TraceListener subclasses write their own add element through the serializer.
                    if (type.IsSubclassOf(typeof(TraceListener)))
                    {
                        serializer.Serialize(writer, _listeners[i]);
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        // Write the data into a string first.
                        using (StringWriter stringWriter = new StringWriter())
                        {
                            serializer.Serialize(stringWriter, _listeners[i]);
                            stringWriter.Flush();
                            // The output is loaded into a DOM first so that its child nodes can be
                            // copied under an add element written here.
                            doc.LoadXml(stringWriter.ToString());
                        }

                        writer.WriteStartElement(ADD_ELEMENT_NAME);
                        writer.WriteAttributeString("name", name);
                        // The assembly-qualified name is written so that Type.GetType can resolve
                        // it when the file is read back.
                        writer.WriteAttributeString("type", type.AssemblyQualifiedName);

                        XmlNode node = doc.SelectSingleNode("/" + ADD_ELEMENT_NAME);
                        // Throws if the serialised root is not named add, since SelectSingleNode
                        // then returns null.
                        if (node.HasChildNodes)
                        {
                            foreach (XmlNode childNode in node.ChildNodes)
                            {
                                XPathNavigator childNav = childNode.CreateNavigator();
                                writer.WriteNode(childNav, false);
                            }
                        }

                        writer.WriteEndElement();
                    }
                }
            }
        }
        #endregion
    }
}
