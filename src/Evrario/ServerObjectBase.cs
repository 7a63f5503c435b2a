using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;

namespace Evrario
{
    /// <summary>
    /// An object read from a server document. Each subclass names, in AddMappings, the document key
    /// that fills each of its fields.
    /// </summary>
    public class ServerObjectBase
    {
        private Dictionary<string, FieldInfo> m_mappings;

        protected virtual void AddMappings()
        {
        }

        protected void AddMapping<T>(string key, Expression<Func<T>> field)
        {
            m_mappings[key] = (FieldInfo)((MemberExpression)field.Body).Member;
        }

        public void Parse(Hashtable data)
        {
            if (m_mappings == null)
            {
                m_mappings = new Dictionary<string, FieldInfo>();
                AddMappings();
            }

            // Keys missing from the document leave their fields as they are.
            foreach (KeyValuePair<string, FieldInfo> mapping in m_mappings)
            {
                if (data.ContainsKey(mapping.Key))
                {
                    mapping.Value.SetValue(this, ConvertValue(data[mapping.Key], mapping.Value.FieldType));
                }
            }
        }

        private static object ConvertValue(object value, Type type)
        {
            if (value == null)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            if (type.IsArray)
            {
                IList list = (IList)value;
                Type elementType = type.GetElementType();
                Array array = Array.CreateInstance(elementType, list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    array.SetValue(ConvertValue(list[i], elementType), i);
                }
                return array;
            }

            if (typeof(ServerObjectBase).IsAssignableFrom(type))
            {
                ServerObjectBase child = (ServerObjectBase)Activator.CreateInstance(type);
                child.Parse((Hashtable)value);
                return child;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                IDictionary dictionary = (IDictionary)Activator.CreateInstance(type);
                Type valueType = type.GetGenericArguments()[1];
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    dictionary[entry.Key.ToString()] = ConvertValue(entry.Value, valueType);
                }
                return dictionary;
            }

            // Numbers arrive as int, long or double whatever the field's type.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A top level server document, known by its id.
    /// </summary>
    public class ServerObjectDocument : ServerObjectBase
    {
        public string objectID;

        protected override void AddMappings()
        {
            AddMapping("id", () => objectID);
        }

        /// <summary>
        /// Names of the documents whose cached copies this document depends on.
        /// </summary>
        public virtual string[] GetCacheDependecies()
        {
            return new string[0];
        }
    }
}
