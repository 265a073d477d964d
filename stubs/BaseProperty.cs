// Plain in-memory stand-in for the UBIK host's kernel, written from this module's calls; it is not UBIK's own code.
using System;
using System.Collections.Generic;
using System.Globalization;

using UBIK.Content.ACM;

namespace UBIK.Kernel
{
    public enum PropertyTypes
    {
        utAny,
        utBool,
        utDateTime,
        utFloat,
        utShort,
        utString,
        utText,
        utLargeString,
        utLocation,
        utObjectRef,
        utCached,
        utLast
    }

    /// <summary>
    /// A typed property: in a meta class its definition, in an object its values and their validation.
    /// </summary>
    public class BaseProperty
    {
        private static readonly Dictionary<PropertyTypes, Type> valueTypes = new Dictionary<PropertyTypes, Type>
        {
            { PropertyTypes.utBool, typeof(bool) },
            { PropertyTypes.utDateTime, typeof(DateTime) },
            { PropertyTypes.utFloat, typeof(double) },
            { PropertyTypes.utShort, typeof(int) },
            { PropertyTypes.utString, typeof(string) },
            { PropertyTypes.utText, typeof(string) },
            { PropertyTypes.utLargeString, typeof(string) },
            { PropertyTypes.utLocation, typeof(GeoInformation) },
            { PropertyTypes.utObjectRef, typeof(Guid) }
        };

        private readonly BaseClass owner;

        /// <summary>
        /// The values by index; an object reference is held as the Guid of the object.
        /// </summary>
        internal readonly List<object> Values = new List<object>();

        internal BaseProperty(string name, PropertyTypes propertyType, string formatString)
        {
            Name = name;
            PropertyType = propertyType;
            FormatString = formatString;
        }

        internal BaseProperty(BaseProperty definition, BaseClass owner)
            : this(definition.Name, definition.PropertyType, definition.FormatString)
        {
            this.owner = owner;
        }

        public string Name { get; private set; }

        public PropertyTypes PropertyType { get; private set; }

        public string FormatString { get; private set; }

        public bool ValueIsValid { get; internal set; }

        public void StampValidation(Login login)
        {
            ValueIsValid = true;
            owner.Changed();
        }

        internal bool TrySetValue(int index, object value)
        {
            Type valueType;
            if (PropertyType == PropertyTypes.utObjectRef && value is BaseClass)
            {
                value = ((BaseClass)value).Guid;
            }
            if (index < 0 || value == null || !valueTypes.TryGetValue(PropertyType, out valueType) || !valueType.IsInstanceOfType(value))
            {
                return false;
            }
            while (Values.Count <= index)
            {
                Values.Add(null);
            }
            Values[index] = value;
            ValueIsValid = false;
            owner.Changed();
            return true;
        }

        /// <summary>
        /// The value at the index, an object reference resolved to the saved object; null where there is none.
        /// </summary>
        internal object GetValue(int index)
        {
            object value = (index >= 0 && index < Values.Count) ? Values[index] : null;
            if (value is Guid)
            {
                return owner.MetaClass.Environment.FindObject((Guid)value);
            }
            return value;
        }
    }

    /// <summary>
    /// A position as latitude and longitude in degrees, written "latitude;longitude".
    /// </summary>
    public class GeoInformation
    {
        public double Latitude { get; private set; }

        public double Longitude { get; private set; }

        public static bool TryParse(string text, out GeoInformation geoInformation)
        {
            geoInformation = null;
            string[] parts = (text ?? "").Split(';');
            double latitude = 0, longitude = 0;
            if (parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out latitude)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out longitude)
                || Math.Abs(latitude) > 90 || Math.Abs(longitude) > 180)
            {
                return false;
            }
            geoInformation = new GeoInformation { Latitude = latitude, Longitude = longitude };
            return true;
        }

        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "{0};{1}", Latitude, Longitude);
        }
    }
}
