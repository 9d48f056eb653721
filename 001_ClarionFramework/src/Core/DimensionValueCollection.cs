/*
 * Stores dimension-value pairs in two levels: an outer dictionary keyed by each pair's Dimension,
 * holding a SortedDictionary keyed by the pair's Value. Add, Remove and Replace keep one rule: no
 * inner dictionary is ever left empty, so a dimension exists only while it holds at least one
 * pair. The nested Enumerator walks dimensions in outer-dictionary order and, within each, values
 * in sorted key order. Equality, hashing, CopyTo and ToString all go through that enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Clarion.Framework.Core
{
    /// <summary>
    /// An enumeration of dimension-value pairs.
    /// </summary>
    [CollectionDataContractAttribute(Namespace = "CLARIONLibrary")]
    public class DimensionValueCollection : ICollection<DimensionValuePair>, IEquatable<DimensionValueCollection>
    {
        #region Properties

        public bool IsReadOnly { get { return false; } }

        /// <summary>
        /// Recomputed on every call by summing the inner dictionaries' sizes, so it costs one step
        /// per dimension.
        /// </summary>
        public int Count { get { return (from i in dvDictionary select i.Value.Count).Sum(); } }

        public int DimensionCount { get { return dvDictionary.Count; } }

        public IEnumerable<object> DimensionIDs { get { return dvDictionary.Keys; } }
        
        #endregion

        #region Public methods

        /// <summary>
        /// A null pair is ignored, and a pair whose Value is already present in its dimension
        /// leaves the stored pair untouched, so the first one added wins.
        /// </summary>
        public void Add(DimensionValuePair dv)
        {
            if (dv != null)
            {
                if (!dvDictionary.ContainsKey(dv.Dimension))
                {
                    dvDictionary.Add(dv.Dimension, new SortedDictionary<V, DimensionValuePair>());
                }

                if (!dvDictionary[dv.Dimension].ContainsKey(dv.Value))
                    dvDictionary[dv.Dimension][dv.Value] = dv;
            }
        }

        /// <summary>
        /// Returns false for null, for an unknown dimension, or for a value not present in it.
        /// </summary>
        public bool Remove(DimensionValuePair dv)
        {
            bool removed = false;

            if (dv != null)
            {
                if (dvDictionary.ContainsKey(dv.Dimension))
                {
                    removed = dvDictionary[dv.Dimension].Remove(dv.Value);
                    // Dropping the emptied dimension keeps DimensionCount equal to the number of
                    // dimensions that still hold pairs; the enumerator also depends on this.
                    if (dvDictionary[dv.Dimension].Count == 0)
                        dvDictionary.Remove(dv.Dimension);
                }
            }

            return removed;
        }

        /// <summary>
        /// Only overwrites an entry whose dimension and value already exist; it never adds, and
        /// returns false otherwise.
        /// </summary>
        internal bool Replace(DimensionValuePair dv)
        {
            if (dv != null)
            {
                if (!dvDictionary.ContainsKey(dv.Dimension) || !dvDictionary[dv.Dimension].ContainsKey(dv.Value))
                    return false;

                dvDictionary[dv.Dimension][dv.Value] = dv;
                return true;
            }
            else
                return false;
        }

        public IEnumerator<DimensionValuePair> GetEnumerator()
        {
            return new Enumerator(dvDictionary);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new Enumerator(dvDictionary);
        }

        private class Enumerator : IEnumerator<DimensionValuePair>
        {
            Dictionary<object, SortedDictionary<V, DimensionValuePair>> level1Init;
            Dictionary<object, SortedDictionary<V, DimensionValuePair>>.Enumerator level1Enumerator;
            SortedDictionary<V, DimensionValuePair>.Enumerator level2Enumerator;

            public Enumerator(Dictionary<object, SortedDictionary<V, DimensionValuePair>> lvl1)
            {
                level1Init = lvl1;
                level1Enumerator = level1Init.GetEnumerator();

                // With no dimensions, an enumerator over an empty SortedDictionary is used
                // instead, so the first MoveNext simply returns false.
                if(level1Enumerator.MoveNext())
                    level2Enumerator = level1Enumerator.Current.Value.GetEnumerator();
                else
                    level2Enumerator = new SortedDictionary<V, DimensionValuePair>().GetEnumerator();
            }
            
            public bool MoveNext()
            {
                // Advances just one dimension per call when the current one runs out, which works
                // only because no stored inner dictionary is empty.
                if (!level2Enumerator.MoveNext())
                {
                    if (level1Enumerator.MoveNext())
                    {
                        level2Enumerator = level1Enumerator.Current.Value.GetEnumerator();
                        return level2Enumerator.MoveNext();
                    }
                    else
                        return false;
                }
                else
                    return true;
            }

            public DimensionValuePair Current
            {
                get { return level2Enumerator.Current.Value; }
            }

            object IEnumerator.Current
            {
                get { return level2Enumerator.Current.Value; }
            }

            public void Reset()
            {
                // Restarts from the dictionary kept at construction, so the next MoveNext yields
                // the first pair again.
                level1Enumerator = level1Init.GetEnumerator();

                if (level1Enumerator.MoveNext())
                    level2Enumerator = level1Enumerator.Current.Value.GetEnumerator();
                else
                    level2Enumerator = new SortedDictionary<V, DimensionValuePair>().GetEnumerator();
            }

            void IDisposable.Dispose(){}
        }

        public void Clear()
        {
            foreach (var i in dvDictionary.Values)
                i.Clear();
            dvDictionary.Clear();
        }

        public void CopyTo(DimensionValuePair[] array, int arrayIndex)
        {
            // Writes pairs in enumeration order; for example, three pairs with arrayIndex 2 fill
            // slots 2, 3 and 4, and SetValue throws if the array is too short.
            int index = arrayIndex;
            foreach (DimensionValuePair dv in this)
            {
                array.SetValue(dv, index);
                index++;
            }
        }

        public bool Equals(DimensionValueCollection dvc)
        {
            if (dvc == null)
                return false;

            // These two counts are cheap checks that reject most unequal collections before the
            // per-pair lookups.
            if (DimensionCount != dvc.DimensionCount || Count != dvc.Count)
                return false;

            // Since neither side holds duplicates and the totals match, finding every pair of this
            // in dvc means both hold the same set.
            IEnumerable<DimensionValuePair> diff = this.Where(dv => !dvc.Contains(dv));
            if (diff.Count() > 0)
                return false;
            
            return true;
        }

        public override bool Equals(object dvc)
        {
            // A null argument fails the is test and returns false.
            if (!(dvc is DimensionValueCollection))
                return false;
            return Equals(dvc as DimensionValueCollection);
        }

        public override int GetHashCode()
        {
            // XOR ignores order, so two collections filled in different orders get the same hash;
            // an empty collection hashes to 0.
            int hash = 0;
            foreach (DimensionValuePair dv in this)
                hash ^= dv.GetHashCode();
            return hash;
        }

        public bool Contains(object dimensionID, IComparable valueID)
        {
            if (!dvDictionary.ContainsKey(dimensionID))
                return false;

            // Builds a V from valueID because the inner dictionaries are keyed by V.
            return dvDictionary[dimensionID].ContainsKey(new V(valueID));
        }

        public bool Contains(DimensionValuePair dv)
        {
            if (dv == null)
                return false;

            if (!dvDictionary.ContainsKey(dv.Dimension))
                return false;

            return dvDictionary[dv.Dimension].ContainsKey(dv.Value);
        }

        public bool Contains(IWorldObject o)
        {
            // Checks membership using the world object's own dimension-value pair.
            return Contains(o.AsDimensionValuePair);
        }

        public bool Contains(Guid worldID)
        {
            // Looks the object up in World first, then tests its pair.
            return Contains(World.GetWorldObject(worldID));
        }

        public bool ContainsDimension(object dimensionID)
        {
            return dvDictionary.ContainsKey(dimensionID);
        }

        public override string ToString()
        {
            string result = "DimensionValuePairs:\r\n";
            foreach (var dv in this)
            {
                result += dv.ToString("\t")+ "\r\n";
            }
            // Trimming removes only the final line break; an empty collection yields the header
            // alone.
            return result.TrimEnd(new char[] { '\r', '\n' });
        }

        public string ToString(string indent)
        {
            // Unlike the parameterless overload, an empty collection gives an empty string with no
            // header.
            if (Count > 0)
            {
                string result = indent + "DimensionValuePairs:\r\n";
                foreach (var dv in this)
                {
                    result += dv.ToString(indent + "\t") + "\r\n";
                }
                return result.TrimEnd(new char[] { '\r', '\n' });
            }
            else
                return "";
        }
        
        #endregion

        #region Private variables

        /// <summary>
        /// Outer key is a pair's Dimension, inner key its Value; every inner dictionary holds at
        /// least one pair.
        /// </summary>
        private Dictionary<object,SortedDictionary<V,DimensionValuePair>> dvDictionary = new Dictionary<object, SortedDictionary<V, DimensionValuePair>>();

        #endregion

        #region Indexers

        public DimensionValuePair this[object dimensionID, IComparable valueID]
        {
            get
            {
                if (Contains(dimensionID,valueID))
                    return dvDictionary[dimensionID][new V(valueID)];
                // Missing pairs throw instead of returning null.
                throw new InvalidOperationException("The dimension-value pair with the specified IDs is not in this dimension-value collection.");
            }
            set
            {
                // The index arguments are ignored: value is added under its own dimension and
                // value, and an existing pair with those keys is kept.
                Add(value);
            }
        }

        public IWorldObject this[Guid worldID]
        {
            get
            {
                // Returns the object from World, not the stored pair.
                if (Contains(worldID))
                    return World.GetWorldObject(worldID);
                throw new InvalidOperationException("The World object with the specified world ID is not in this dimension-value collection.");
            }
            set
            {
                Add(value.AsDimensionValuePair);
            }
        }

        public IEnumerable<DimensionValuePair> this[object dimensionID]
        {
            get
            {
                // Returns the inner dictionary's live Values view, in sorted order, so later
                // changes to that dimension show through it.
                if (ContainsDimension(dimensionID))
                    return dvDictionary[dimensionID].Values;
                throw new InvalidOperationException("The specified dimension is not in this dimension-value collection");
            }
        }

        #endregion

        #region Overloaded operators

        public static DimensionValueCollection operator +(DimensionValueCollection dvc, DimensionValuePair dv)
        {
            // Changes the left operand in place and returns that same instance.
            dvc.Add(dv);
            return dvc;
        }

        public static DimensionValueCollection operator -(DimensionValueCollection dvc, DimensionValuePair dv)
        {
            // Also changes dvc in place; removing an absent pair leaves it unchanged.
            dvc.Remove(dv);
            return dvc;
        }

        public static bool operator ==(DimensionValueCollection dvc1, DimensionValueCollection dvc2)
        {
            // Casting to object avoids calling this operator again; exactly one null operand gives
            // false.
            if ((((object)dvc1 == null) && ((object)dvc2 != null)) || ((object)dvc2 == null) && ((object)dvc1 != null))
                return false;
            // Two nulls compare equal; otherwise content equality decides.
            if (((object)dvc1 == null) && ((object)dvc2 == null))
                return true;
            return dvc1.Equals(dvc2);
        }

        public static bool operator !=(DimensionValueCollection dvc1, DimensionValueCollection dvc2)
        {
            if ((((object)dvc1 == null) && ((object)dvc2 != null)) || ((object)dvc2 == null) && ((object)dvc1 != null))
                return true;
            if (((object)dvc1 == null) && ((object)dvc2 == null))
                return false;
            return !dvc1.Equals(dvc2);
        }
        
        #endregion
    }
}
