// Stand-in for the Navisworks API (a CAD host, not rebuilt): typed property values.
using System;

namespace Autodesk.Navisworks.Api
{
    public enum VariantDataType
    {
        None,
        Double,
        Int32,
        Boolean,
        DisplayString,
        DateTime,
        DoubleLength,
        DoubleAngle,
        NamedConstant,
        IdentifierString,
        DoubleArea,
        DoubleVolume,
        Point3D,
        Point2D
    }

    public class NamedConstant
    {
        public NamedConstant(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }

    /// <summary>
    /// A value with its type. Each To… conversion reads the value only as the type it was made
    /// with, and throws for any other.
    /// </summary>
    public class VariantData
    {
        private readonly object _value;

        public VariantData(VariantDataType dataType, object value)
        {
            DataType = dataType;
            _value = value;
        }

        public VariantDataType DataType { get; }

        public static VariantData FromDisplayString(string value) => new VariantData(VariantDataType.DisplayString, value);

        internal bool IsEqualTo(VariantData other) => other != null && DataType == other.DataType && Equals(_value, other._value);

        private T As<T>(params VariantDataType[] types)
        {
            if (Array.IndexOf(types, DataType) < 0)
            {
                throw new InvalidOperationException($"A {DataType} value cannot be read as {string.Join(" or ", types)}.");
            }
            return (T)_value;
        }

        public double ToDouble() => As<double>(VariantDataType.Double);
        public int ToInt32() => As<int>(VariantDataType.Int32);
        public bool ToBoolean() => As<bool>(VariantDataType.Boolean);
        public string ToDisplayString() => As<string>(VariantDataType.DisplayString);
        public DateTime ToDateTime() => As<DateTime>(VariantDataType.DateTime);
        public double ToDoubleLength() => As<double>(VariantDataType.DoubleLength);
        public double ToDoubleAngle() => As<double>(VariantDataType.DoubleAngle);
        public NamedConstant ToNamedConstant() => As<NamedConstant>(VariantDataType.NamedConstant);
        public string ToIdentifierString() => As<string>(VariantDataType.IdentifierString);
        public double ToDoubleArea() => As<double>(VariantDataType.DoubleArea);
        public double ToDoubleVolume() => As<double>(VariantDataType.DoubleVolume);
        public Point3D ToPoint3D() => As<Point3D>(VariantDataType.Point3D);
        public Point2D ToPoint2D() => As<Point2D>(VariantDataType.Point2D);

        /// <summary>
        /// This stub gives the bare value, or a named constant's display name, whereas the
        /// Navisworks API's own ToString puts the data type before the value, as in
        /// DisplayString:Steel.
        /// </summary>
        public override string ToString() => (_value as NamedConstant)?.DisplayName ?? _value?.ToString() ?? string.Empty;
    }
}
