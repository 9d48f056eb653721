using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Clarion.Framework.Core
{
    /// <summary>
    /// The condition of a rule: each dimension-value pair is set to true (the value is allowed)
    /// or false (the value is excluded). An input matches a dimension when one of its allowed
    /// values is active (or none is named) and none of its excluded values is; it matches the
    /// condition when it matches every dimension. A condition that holds the null pair matches
    /// every input.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class ConditionChunk : Chunk
    {
        [DataMember(Name = "Settings")]
        private readonly Dictionary<Guid, bool> settings = new Dictionary<Guid, bool>();

        internal ConditionChunk() : base(Guid.NewGuid(), null) { }

        public IEnumerable<KeyValuePair<Guid, bool>> UnboxedSettings { get { return settings; } }

        /// <summary>
        /// Each pair's weight: 1 for an allowed value, 0 for an excluded one.
        /// </summary>
        public IDictionary<object, double> ConditionWeights
        {
            get { return this.ToDictionary(dv => (object)dv, dv => settings[dv.WorldID] ? 1.0 : 0.0); }
        }

        public bool IsMatchAll
        {
            get { return settings.Count == 0 || settings.ContainsKey(DimensionValuePair.NULL_DV_PAIR.WorldID); }
        }

        public void Add(IWorldObject o, bool setting)
        {
            settings[o.WorldID] = setting;
            Add(o.AsDimensionValuePair);
        }

        public new bool Contains(DimensionValuePair dv)
        {
            return settings.ContainsKey(dv.WorldID);
        }

        public bool Contains(Guid worldID, bool setting)
        {
            bool s;
            return settings.TryGetValue(worldID, out s) && s == setting;
        }

        public bool this[DimensionValuePair dv]
        {
            get { return settings[dv.WorldID]; }
        }

        /// <summary>
        /// The share of the condition's dimensions that the input matches, counting only values
        /// active above the minimum activation.
        /// </summary>
        public double MatchDegree(ActivationCollection input, double minActivation)
        {
            if (IsMatchAll)
                return 1;
            var dims = this.GroupBy(dv => dv.Dimension).ToList();
            int matched = dims.Count(d =>
                (!d.Any(dv => settings[dv.WorldID]) || d.Any(dv => settings[dv.WorldID] && input[dv.WorldID] > minActivation))
                && !d.Any(dv => !settings[dv.WorldID] && input[dv.WorldID] > minActivation));
            return (double)matched / dims.Count;
        }

        /// <summary>
        /// Whether every input this condition matches is also matched by the other one.
        /// </summary>
        internal bool IsCoveredBy(ConditionChunk other)
        {
            if (other.IsMatchAll)
                return true;
            if (IsMatchAll)
                return false;
            foreach (var d in other.GroupBy(dv => dv.Dimension))
            {
                var mine = this.Where(dv => Equals(dv.Dimension, d.Key)).ToList();
                if (mine.Count == 0)
                    return false;
                if (mine.Any(dv => settings[dv.WorldID] && !other.Contains(dv.WorldID, true)))
                    return false;
                if (d.Any(dv => !other.settings[dv.WorldID] && !Contains(dv.WorldID, false)))
                    return false;
            }
            return true;
        }

        public bool Equals(ConditionChunk c)
        {
            return c != null && settings.Count == c.settings.Count && settings.All(s => c.Contains(s.Key, s.Value));
        }

        public override bool Equals(object o)
        {
            return Equals(o as ConditionChunk);
        }

        public override int GetHashCode()
        {
            int hash = 0;
            foreach (var s in settings)
                hash ^= s.Key.GetHashCode() ^ (s.Value ? 1 : 0);
            return hash;
        }
    }
}
