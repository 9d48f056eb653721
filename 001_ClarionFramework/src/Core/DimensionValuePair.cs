using System;
using System.Runtime.Serialization;

namespace Clarion.Framework.Core
{
    /// <summary>
    /// Anything that the world registers by its world ID.
    /// </summary>
    public interface IWorldObject
    {
        Guid WorldID { get; }
        DimensionValuePair AsDimensionValuePair { get; }
    }

    /// <summary>
    /// Wraps the value of a dimension-value pair. Values of different types can share a dimension,
    /// so values are ordered first by their type name and then by their own comparison.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class V : IComparable, IEquatable<V>
    {
        [DataMember(Name = "Value")]
        private readonly IComparable val;

        public V(IComparable value)
        {
            val = value;
        }

        public IComparable AsIComparable { get { return val; } }

        public int CompareTo(object o)
        {
            object other = (o is V) ? ((V)o).val : o;
            if (val == null)
                return (other == null) ? 0 : -1;
            if (other == null)
                return 1;
            if (val.GetType() != other.GetType())
                return string.CompareOrdinal(val.GetType().FullName, other.GetType().FullName);
            return val.CompareTo(other);
        }

        public bool Equals(V v)
        {
            return (object)v != null && CompareTo(v) == 0;
        }

        public override bool Equals(object o)
        {
            return Equals(o as V);
        }

        public override int GetHashCode()
        {
            return (val == null) ? 0 : val.GetHashCode();
        }

        public override string ToString()
        {
            return (val == null) ? "null" : val.ToString();
        }
    }

    /// <summary>
    /// A value of a dimension. Pairs are made by the world, which hands out one pair for each
    /// dimension and value.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class DimensionValuePair : IWorldObject
    {
        [DataMember(Name = "WorldID")]
        private readonly Guid wID;
        [DataMember(Name = "Dimension")]
        private readonly object dim;
        [DataMember(Name = "Value")]
        private readonly V val;

        private static readonly DimensionValuePair nullPair = new DimensionValuePair(Guid.NewGuid(), "NULL", "NULL");

        internal DimensionValuePair(Guid worldID, object dimension, IComparable value)
        {
            wID = worldID;
            dim = dimension;
            val = new V(value);
        }

        /// <summary>
        /// The pair that stands for no condition at all; a rule whose condition holds it matches
        /// every input.
        /// </summary>
        public static DimensionValuePair NULL_DV_PAIR { get { return nullPair; } }

        public Guid WorldID { get { return wID; } }

        public object Dimension { get { return dim; } }

        public V Value { get { return val; } }

        public DimensionValuePair AsDimensionValuePair { get { return this; } }

        public override string ToString()
        {
            return "Dimension = " + dim + ", Value = " + val;
        }

        public string ToString(string indent)
        {
            return indent + ToString();
        }
    }
}
