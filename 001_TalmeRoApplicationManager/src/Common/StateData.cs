using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalmeRo.ApplicationManager.Common
{
    /// <summary>
    /// A state as a tree that both JSON formatters can carry: scalars (string, int, bool, null) hold
    /// ElementValue, a list holds its items as ChildElements and a dictionary holds one two-item list
    /// [key, value] per entry.
    /// </summary>
    public class StateData
    {
        public SupportedElementType ElementType { get; set; }

        public object ElementValue { get; set; }

        public List<StateData> ChildElements { get; set; } = new List<StateData>();

        public static StateData FromObject(object value)
        {
            switch (value)
            {
                case null:
                    return new StateData { ElementType = SupportedElementType.Null };
                case string stringValue:
                    return new StateData { ElementType = SupportedElementType.String, ElementValue = stringValue };
                case int intValue:
                    return new StateData { ElementType = SupportedElementType.Int, ElementValue = intValue };
                case bool boolValue:
                    return new StateData { ElementType = SupportedElementType.Bool, ElementValue = boolValue };
                case IDictionary dictionary:
                    var dictionaryData = new StateData { ElementType = SupportedElementType.Dictionary };
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        dictionaryData.ChildElements.Add(FromObject(new[] { entry.Key, entry.Value }));
                    }

                    return dictionaryData;
                case IEnumerable list:
                    var listData = new StateData { ElementType = SupportedElementType.List };
                    foreach (var item in list)
                    {
                        listData.ChildElements.Add(FromObject(item));
                    }

                    return listData;
                default:
                    throw new NotSupportedException($"A state element of type '{value.GetType()}' is not supported.");
            }
        }

        /// <summary>
        /// Rebuilds the state: a list comes back as object[], a dictionary as Dictionary&lt;object, object&gt;.
        /// </summary>
        public object ToObject()
        {
            switch (this.ElementType)
            {
                // A formatter may read a number into object as another integer type (Newtonsoft: long).
                case SupportedElementType.Int:
                    return this.ElementValue == null ? null : (object)Convert.ToInt32(this.ElementValue, CultureInfo.InvariantCulture);
                case SupportedElementType.String:
                case SupportedElementType.Bool:
                    return this.ElementValue;
                case SupportedElementType.List:
                    return this.ChildElements.Select(child => child.ToObject()).ToArray();
                case SupportedElementType.Dictionary:
                    return this.ChildElements.Select(child => (object[])child.ToObject()).ToDictionary(pair => pair[0], pair => pair[1]);
                default:
                    return null;
            }
        }
    }
}
