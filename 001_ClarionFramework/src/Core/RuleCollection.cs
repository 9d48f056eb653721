using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.Threading;
using Clarion.Framework.Templates;

namespace Clarion.Framework.Core
{
    /// <summary>
    /// This class represents a collection of rules.
    /// It can be either the main rule set or a sub-rule set of another rule set.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class RuleCollection<T> : ClarionComponentCollection, ICollection<T> where T : Rule
    {
        /// <summary>
        /// Hidden child store of rules that are covered by a more general rule here. Stays null in
        /// a hidden collection, so hidden stores never nest further and never refine.
        /// </summary>
        [DataMember(Name = "Children")]
        private RuleCollection<T> children;

        /// <summary>
        /// Created only for a top-level store whose rule type implements IRefineable, so every
        /// later use must check it for null.
        /// </summary>
        [DataMember(Name = "Variations")]
        private RuleVariationsCollection variations;

        [DataMember(Name = "IsHidden")]
        private readonly bool isHidden;

        /// <summary>
        /// Outer key is the rule's output chunk ID and inner key is a condition dimension-value
        /// pair's world ID. Each rule appears in the list of every pair its condition requires, so
        /// one rule can sit in many lists.
        /// </summary>
        [DataMember(Name = "Rules")]
        private Dictionary<Guid, Dictionary<Guid, List<T>>> rules = new Dictionary<Guid, Dictionary<Guid, List<T>>>();

        /// <summary>
        /// Number of distinct rules, kept by hand because a rule shared by several lists would be
        /// counted more than once if the lists were summed. Every attach must add one and every
        /// removal subtract one.
        /// </summary>
        [DataMember(Name = "Count")]
        private int rcount = 0;

        [DataMember(Name = "DoRefine")]
        private bool doRefine = true;

        /// <summary>
        /// Set by Clear; after that Add, Remove and DiscountMatchStatistics do nothing. Not
        /// serialised, and reset when the store is deserialised.
        /// </summary>
        private bool finalized = false;
        /// <summary>
        /// Add, Remove and Clear take the write lock, so no two changes overlap; the read lock is
        /// taken by DiscountMatchStatistics. Clear finalizes the store.
        /// </summary>
        private ReaderWriterLockSlim _flocker = new ReaderWriterLockSlim();

        /// <summary>
        /// The public store builds a hidden child store, and the child gets no children and no
        /// variations of its own.
        /// </summary>
        internal RuleCollection(bool ishidden = false)
        {
            if (!ishidden)
            {
                children = new RuleCollection<T>(true);
                if (typeof(IRefineable<T>).IsAssignableFrom(typeof(T)))
                    variations = new RuleVariationsCollection();
            }

            isHidden = ishidden;
        }

        #region IRuleCollection<T> Members

        /// <summary>
        /// Calls made after Clear are dropped without any error being raised.
        /// </summary>
        public void Add(T rule)
        {
            _flocker.EnterWriteLock();
            try
            {
                if (!finalized)
                {
                    TryAdd(rule);
                }
            }
            finally
            {
                _flocker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns the stored instance that now represents the rule. This can be an existing rule
        /// with an equal condition or the rule passed in, and for a covered rule it is the instance
        /// returned by the child store. The caller must use the returned object, because the
        /// argument may never have been stored.
        /// </summary>
        private T TryAdd(T rule)
        {
            T added = null;
            HashSet<T> matches = new HashSet<T>();
            HashSet<T> generatedMatches = new HashSet<T>();

            // Becomes true once the candidate set has been seeded, and also when a dictionary is
            // created now. Both cases skip the intersection step that would follow.
            bool newSubDictionary = false;
            //Try to retrieve the level 1 dictionary for the given output chunk, create it if it does not exist
            Dictionary<Guid, List<T>> lvl2Dict;
            //attempt to get the level one dictionary with this output chunk
            if (!rules.TryGetValue(rule.OutputChunkID, out lvl2Dict))
            {
                //Create a new level 1 dictionary if it does not exist
                if (rule.GeneralizedCondition.Contains(DimensionValuePair.NULL_DV_PAIR))
                    lvl2Dict = new Dictionary<Guid, List<T>>(1);
                else lvl2Dict = new Dictionary<Guid, List<T>>(rule.GeneralizedCondition.Count);
                // A new output bucket is empty, so no existing rule can match. The seeding and
                // intersection steps are skipped for the whole call.
                rules.Add(rule.OutputChunkID, lvl2Dict);
                newSubDictionary = true;
            }

            //if the rule's condition contains the null chunk, go to the full generalization bucket
            if (rule.GeneralizedCondition.Contains(DimensionValuePair.NULL_DV_PAIR))
            {
                //no conditions to match against, go to fully generalized container
                List<T> generalizedRules;
                // A rule whose condition holds the null pair has no features to index by. It goes
                // into a single bucket keyed by the null pair's world ID.
                if (!lvl2Dict.TryGetValue(DimensionValuePair.NULL_DV_PAIR.WorldID, out generalizedRules))
                {
                    generalizedRules = new List<T>(1);
                    lvl2Dict.Add(DimensionValuePair.NULL_DV_PAIR.WorldID, generalizedRules);
                }
                // That bucket holds at most one rule per output chunk. The new rule replaces any
                // earlier one, which leaves the count.
                rcount -= generalizedRules.Count;
                generalizedRules.Clear();
                generalizedRules.Add(rule);
                rule.ResetStatistics();
                added = rule;
                rcount++;
            }//otherwise, we have to check each single dimension-value pair's container for possible less generalized matches
            else
            {
                // Only required (true) settings are indexed. The false settings are used only to
                // prune the candidates from other rules.
                foreach (KeyValuePair<Guid, bool> i in rule.GeneralizedCondition.UnboxedSettings)
                {
                    //only if the condition is satisfied does it make sense to add to its container
                    if (i.Value)
                    {
                        List<T> matching;

                        //get the matching rules for the given dimension value pair (if any); if none, create it
                        if (!rules[rule.OutputChunkID].TryGetValue(i.Key, out matching))
                        {
                            // A pair with no container yet means no stored rule has this feature,
                            // so no rule can match every feature. The candidate set is emptied and
                            // the flag stops further intersecting.
                            matching = new List<T>(rules[rule.OutputChunkID].Count);
                            lvl2Dict.Add(i.Key, matching);
                            matches.Clear();
                            newSubDictionary = true;//disables the condition check below
                        }

                        //making sure we're not looking for same called "add to container" for the first call to this function
                        //in the lvl2 dictionary.  If we're in a new dictionary, the condition check (vacuously true) is pointless.
                        if (!newSubDictionary)
                        {
                            // The first required pair seeds the candidate set. Each later pair
                            // intersects with it, so after the loop only rules present in every
                            // required container remain.
                            foreach (T val in matching)
                            {
                                matches.Add(val);
                            }
                            //we only need the first check to prime the matches container to make sure we have the largest
                            //superset for our hash set intersection calls
                            newSubDictionary = true;
                        }
                        else
                        {
                            //we're in a search state, remove all items that weren't in this container
                            HashSet<T> rem = new HashSet<T>();
                            foreach (var val in matching)
                            {
                                rem.Add(val);
                            }
                            // ToList takes a snapshot, because removing from a HashSet while it is
                            // being enumerated throws.
                            foreach (var val in matches.Where(j => !rem.Contains(j)).ToList())//have to iterate over a copy to remove the items from the actual collection
                            {
                                matches.Remove(val);
                            }
                        }

                        //add all matches for this condition/dimension-value pair into the collection.
                        //these will be all the protential elements that can be examined for match and refinement
                        foreach (var val in matching)
                        {
                            // generatedMatches is the union of all required containers, not the
                            // intersection. Later in this method it is used to find more specific
                            // rules that the new rule covers.
                            generatedMatches.Add(val);
                        }
                    }
                    else
                    {
                        //we're looking for the negative setting.  If we have a rule generating a match for this
                        //setting, then remove it from our set
                        foreach (var val in generatedMatches.Where(j => j.GeneralizedCondition.Contains(i.Key, true)).ToList())//have to iterate over a copy to remove the items from the actual collection
                        {
                            // Drops any union member that requires a feature the new rule
                            // excludes. Such a rule can never fall under this rule.
                            generatedMatches.Remove(val);
                        }
                    }
                }


                //match containers are not empty, so we have at least one match
                if (matches.Count > 0)
                {
                    //this looks for an exact match only (if we're hiding conditions in the consequent, this will check for it)
                    var found = matches.Where(i => i.GeneralizedCondition.Equals(rule.GeneralizedCondition));
                    // An equal condition means the rule is already stored. The existing instance
                    // is returned and the count stays the same.
                    if (found.Count() > 0)
                    {
                        added = found.First();
                    }//no direct match in the container, check to see if it is covered even if we're not storing it in this container
                    else if (children != null && doRefine)
                    {
                        IEnumerable<T> covering = matches.Where(i => i.Covers(rule));
                        // The rule is more specific than a stored rule here. It goes to the child
                        // store and is linked under every covering rule instead of being indexed
                        // at this level.
                        if (covering.Count() > 0)//its covered, go to the less general rule set and add it there
                        {
                            // Recursion into the hidden store, which never refines further because
                            // children is null there.
                            T toBeAdded = children.TryAdd(rule);//this generates a refinement for us
                            foreach (var r in covering)
                            {
                                if (!r.Children.Contains(toBeAdded))
                                {
                                    r.Children.Add(toBeAdded);
                                }
                            }
                            added = toBeAdded;
                            // Statistics are reset on the argument, which may not be the instance
                            // that was returned.
                            rule.ResetStatistics();
                        }
                        else//its not covered, add it here and increment the counter, also removing child rules that fit this rule's conditions
                        {
                            //Generate variations of this rule rather than adding it to the child rules collection
                            AttachRule(rule);
                            rcount++;
                            added = rule;
                            rule.ResetStatistics();
                        }
                    }
                    else
                    {
                        AttachRule(rule);
                        rcount++;
                        added = rule;
                        rule.ResetStatistics();
                    }
                }
                else
                {
                    // No rule shares all of the new rule's features, so it is indexed here as a
                    // new top-level rule.
                    AttachRule(rule);
                    rcount++;
                    added = rule;

                    //if we're handling child rules, let's take this opportunity to 
                    //remove any that fit this rule's criteria
                    if (children != null && doRefine)
                    {
                        foreach (var i in generatedMatches)
                        {
                            if (rule.Covers(i))
                            {
                                // DoRemove is called directly so the public Remove's write lock is
                                // not taken a second time. ReaderWriterLockSlim's default
                                // no-recursion policy would throw on that.
                                DoRemove(i);//going around Remove function because we can't refine a resulting empty set anyways, so we skip some checks
                                rcount--;
                                children.Add(i);
                            }
                        }

                        //we should now find any child matches we don't have in our children collection
                        rule.Children.Clear();
                        Dictionary<Guid, List<T>> levelTwo;
                        if (children.rules.TryGetValue(rule.OutputChunkID, out levelTwo))
                        {
                            HashSet<T> chMatches = new HashSet<T>();
                            //first build a match container from its children
                            foreach (var i in rule.GeneralizedCondition.UnboxedSettings)
                            {
                                if (i.Value)
                                {
                                    List<T> outTemp;
                                    if (levelTwo.TryGetValue(i.Key, out outTemp))
                                    {
                                        foreach (var val in outTemp)
                                        {
                                            if (!chMatches.Contains(val)) chMatches.Add(val);
                                        }
                                    }

                                }
                            }
                            //then go through the match container and look for covered rules
                            foreach (var i in chMatches)
                            {
                                // A rule counts as covering itself, so equality is excluded to
                                // keep a rule out of its own children.
                                if (rule.Covers(i) && !rule.Equals(i))
                                    rule.Children.Add(i);
                            }
                        }

                    }

                    rule.ResetStatistics();
                }
            }

            //we need to clean up the variations collection if we created a new variation we have already 
            //added to the rule storage collections
            if (variations != null)
            {
                bool blRemoved = false;

                // If the stored rule was already a generated variation of other rules, it is now a
                // real rule. It is unlinked from each parent's variations and dropped from the
                // variations store.
                foreach (var i in added.BackLinks)
                {
                    if (!blRemoved) blRemoved = true;
                    variations.RemoveBackLinks(new Tuple<T, T>((T)i, added));
                }
                if (blRemoved)
                {
                    added.BackLinks.Clear();
                    variations.RemoveVariation(added);
                }
            }

            return added;
        }

        //this function tells each dimension-value container this rule now belongs to about this new entry
        private void AttachRule(T rule)
        {
            // Expects every container for the rule's required pairs to exist already. TryAdd
            // creates them before calling this, and a missing key would throw
            // KeyNotFoundException.
            foreach (KeyValuePair<Guid, bool> i in rule.GeneralizedCondition.UnboxedSettings)
            {
                if (i.Value)
                {
                    rules[rule.OutputChunkID][i.Key].Add(rule);
                }
            }
            // Variations are made only for rules indexed at this level, never for covered rules
            // sent to children.
            if (doRefine && variations != null && rule is IRefineable<T>)
            {
                variations.GenerateVariations(rule);
            }
            // Marks whether the rule lives in the main store or a hidden child store. The
            // variations store skips rules in the main store when it updates statistics.
            if (children != null)
                rule.InRuleStore = true;
            else rule.InRuleStore = false;
        }

        //Remove the given rule from the collection
        public bool Remove(T rule)
        {
            // This is the write lock, like Add, so removals overlap no other change.
            // A rule the collection does not hold (e.g. a child another parent already promoted)
            // is left alone.
            _flocker.EnterWriteLock();

            bool retVal = false;
            try
            {
                if (!finalized)
                {
                    retVal = Contains(rule) && DoRemove(rule);
                    if (retVal)
                        rcount--;
                }
            }
            finally
            {
                _flocker.ExitWriteLock();
            }

            return retVal;
        }

        /// <summary>
        /// Returns true only when the rule was indexed and is now taken out, so callers can adjust
        /// rcount from the result.
        /// </summary>
        private bool DoRemove(T rule)
        {
            bool removed = false;
            foreach (var i in rule.GeneralizedCondition.UnboxedSettings)
            {
                if (i.Value)
                {
                    // Expects the output and pair containers to exist. A rule that was never added
                    // can raise KeyNotFoundException here.
                    removed = rules[rule.OutputChunkID][i.Key].Remove(rule) || removed;

                    //clean up our dictionary if the rule stores are empty
                    if (rules[rule.OutputChunkID][i.Key].Count == 0)
                    {
                        // Empty containers are pruned so that GetCandidates and the enumerator
                        // never see empty lists, and so TryAdd's missing-container path stays
                        // reachable.
                        rules[rule.OutputChunkID].Remove(i.Key);

                        if (rules[rule.OutputChunkID].Count == 0)
                            rules.Remove(rule.OutputChunkID);
                    }
                }
            }

           if (doRefine && rule is IRefineable<T> && variations != null)
            {
                variations.RemoveVariations(rule);
            }

            return removed;
        }
        /// <summary>
        /// Runs the same intersection as the indexer, but returns false where the indexer would
        /// throw.
        /// </summary>
        public bool Contains(T rule)
        {
            HashSet<T> matches = new HashSet<T>();
            Dictionary<Guid, List<T>> lvl2Dict;
            bool found = false;


            //attempt to get the level one dictionary with this output chunk
            //and make sure we found a matching level one container and than a specific rule condition
            if (!rules.TryGetValue(rule.OutputChunkID, out lvl2Dict))
                return false;//no rules found with this output chunk ID

            // A null-pair rule is found only in its bucket, so without the bucket it is not
            // held.
            if (rule.GeneralizedCondition.Contains(DimensionValuePair.NULL_DV_PAIR) && !lvl2Dict.ContainsKey(DimensionValuePair.NULL_DV_PAIR.WorldID))
                return false;//no rules with this output chunk and match all conditions

            //Within the given output chunk ID's container, we check each individual dimension-value pair
            foreach (KeyValuePair<Guid, bool> i in rule.GeneralizedCondition.UnboxedSettings)
            {
                //we actually need to check the rule conditions that matter
                if (i.Value)
                {
                    List<T> matching;
                    if (!rules[rule.OutputChunkID].TryGetValue(i.Key, out matching))
                        return false;//no rules in dimension-value pair storage container

                    //add this matching set and move to the next dimension-value pair
                    if (!found)
                    {//this condition check is just to reduce executions of the else condition below
                        foreach (var val in matching)
                        {
                            matches.Add(val);
                        }
                        found = true;
                    }
                    else
                    {
                        HashSet<T> rem = new HashSet<T>();
                        foreach (var val in matching)
                        {
                            rem.Add(val);
                        }
                        foreach (var val in matches.Where(j => !rem.Contains(j)).ToList())//have to iterate over a copy to remove the items from the actual collection
                        {
                            matches.Remove(val);
                        }
                        if (matches.Count == 0) return false;
                    }
                }
            }

            // Only a survivor with exactly the rule's condition counts as found.
            foreach (var i in matches)
                if (i.GeneralizedCondition.Equals(rule.GeneralizedCondition))
                    return true;
            return false;
        }

        /// <summary>
        /// Permanently finalizes the store, because later Add and Remove calls are ignored. It also
        /// flushes the variations store, which sets its dictionary to null.
        /// </summary>
        public void Clear()
        {
            _flocker.EnterWriteLock();
            //clear shouldn't be called until this learning episode is over, but just in case
            //we need to remove the variations collection
            //iterate through all the rules.  We need to clear their variations and
            //containing collections only in this rule store
            foreach (var lvl1 in rules)
            {
                foreach (var lvl2 in lvl1.Value)
                {
                    foreach (var rul in lvl2.Value)
                    {
                        //clear refinements container
                        rul.Children.Clear();
                        //remove variations for those that do
                        if (rul is IRefineable<T>)
                        {
                            ((IRefineable<T>)rul).VariationsLock.EnterWriteLock();
                            ((IRefineable<T>)rul).Variations.Clear();
                            ((IRefineable<T>)rul).VariationsLock.ExitWriteLock();
                        }
                    }
                    lvl2.Value.Clear();
                }
                lvl1.Value.Clear();
            }
            rules.Clear();
            if (children != null)
                children.Clear();
            if (variations != null)
            {
                variations.Flush();
            }

            finalized = true;
            _flocker.ExitWriteLock();
        }

        /// <summary>
        /// Writes in enumeration order from arrayIndex and does not check bounds. An array that is
        /// too short throws IndexOutOfRangeException partway through the copy.
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex)
        {
            //we can't use the default implementation, because it does not call our GetEnumerator, so it would not aggregate
            //the child rules into our array for copying.  This is a safer implementation.
            int counter = arrayIndex;
            // The enumerator skips repeats, so a rule indexed under several pairs is copied only
            // once.
            foreach (var i in this)
            {
                array.SetValue(i, counter);
                ++counter;
            }
        }
        /// <summary>
        /// Returns a set without duplicates. For each output chunk it holds the lists of every
        /// active input that has a container, plus any null-pair rule.
        /// </summary>
        public IEnumerable<T> GetCandidates(SensoryInformation si, Guid aID)
        {
            HashSet<T> matches = new HashSet<T>();
            foreach (var lvl in rules)
            {
                List<T> inner = null;
                foreach (var i in si)
                {
                    // Only inputs whose activation is strictly above the agent's MIN_ACTIVATION
                    // count. The agent is looked up again for every input.
                    if (i.ACTIVATION > World.GetAgent(aID).Parameters.MIN_ACTIVATION
                        && lvl.Value.TryGetValue(i.WORLD_OBJECT.WorldID, out inner))
                    {
                        //found a sensory match for this output; inner is now the match list
                        foreach (T t in inner) matches.Add(t);
                    }
                }

                if (rules[lvl.Key].ContainsKey(DimensionValuePair.NULL_DV_PAIR.WorldID))
                {
                    foreach (T t in rules[lvl.Key][DimensionValuePair.NULL_DV_PAIR.WorldID]) matches.Add(t);
                }
            }
            return matches;
        }

        public IEnumerator<T> GetCandidateEnumerator(SensoryInformation si, Guid aID)
        {
            return GetCandidates(si, aID).GetEnumerator();
        }

        /// <summary>
        /// Each rule is yielded once even though it is stored in several lists. This costs a
        /// visited set that grows with the number of rules.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return new Enumerator(rules);
        }

        public IEnumerator<T> GetEnumerator(Guid outputChunkID)
        {
            // Throws KeyNotFoundException if no rules exist for that output chunk.
            return new Enumerator(outputChunkID, rules[outputChunkID]);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new Enumerator(rules);
        }

        public IEnumerator<Guid> GetOuputChunkIDEnumerator()
        {
            return rules.Keys.GetEnumerator();
        } 



        #endregion

        //we could just re-write the indexed get method, and it would throw the correct exception automatically, but then we couldn't program against this method to 
        //catch an exception when there are no rules present matching the specified conditions

        //this is the TryGet method that determines whether there exists a rule in this collection that has the exact same left hand condition that is passed in as a parameter
        //it avoids throwing an argument exception when an indexed get is passed two bad lookup criteria
        public bool TryGetValue(ConditionChunk condition, Guid outputChunkID, out T result)
        {
            // Each miss costs a thrown and caught exception, so this is expensive inside tight
            // loops.
            try
            {
                result = this[condition, outputChunkID];
                return true;
            }
            catch (ArgumentException ae)
            {
                System.Diagnostics.Trace.WriteLineIf(World.LoggingSwitch.TraceError, ae.Message);
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Scales both match counts by factor. For example, 8 positive and 2 negative with factor
        /// 0.5 become 4 and 1. Repeated calls decay the values geometrically.
        /// </summary>
        internal void DiscountMatchStatistics(double factor)
        {
            _flocker.EnterReadLock();
            if (!finalized)
            {
                // Goes through the de-duplicating enumerator, so a rule stored under several pairs
                // is scaled only once.
                foreach (var r in this)
                {
                    r.PositiveMatch = r.PositiveMatch * factor;
                    r.NegativeMatch = r.NegativeMatch * factor;
                }
                base.DiscountMatchStatistics(factor);
            }
            _flocker.ExitReadLock();
        }

        public override string ToString()
        {
            string str = typeof(T).ToString() + " Collection\r\n";
            str += "\tNumber of rules in collection = " + Count + "\r\n";
            if (variations != null)
                str += "\tNumber of rules in the variations collection = " + variations.Count + "\r\n";
            if (children != null)
                str += "\tNumber of rules in the child rules collection = " + children.Count + "\r\n";
            if (Count > 0)
            {
                str += "\tRule Storage Container Breakdown:\r\n";
                foreach (var lvl1 in rules)
                {
                    foreach (var lvl2 in lvl1.Value)
                    {
                        // Each inner container gets its own line, so a rule indexed under k pairs
                        // is listed k times in the breakdown.
                        str += "\t\tLevel 1 - " + World.GetWorldObject(lvl1.Key).AsDimensionValuePair.ToString() +
                            ", Level 2 - " + World.GetDimensionValuePair(lvl2.Key) +
                            ", number of rules in container = " + lvl2.Value.Count + "\r\n";
                    }
                }
            }
            return str.TrimEnd('\r', '\n');
        }

        [OnDeserialized()]
        private void CompleteDeserialization(StreamingContext sc)
        {
            // The lock is not serialised and must be rebuilt. finalized is reset, so a store that
            // was cleared before being saved accepts changes again after loading.
            finalized = false;
            _flocker = new ReaderWriterLockSlim();
        }

        #region Properties

        public bool IsReadOnly
        {
            get { return false; }
        }

        public int Count
        {
            // Counts only rules indexed at this level. Rules in the child store and in variations
            // are counted separately.
            get { return rcount; }
        }

        internal bool HandleRefinement
        {
            get { return this.doRefine; }
            set { this.doRefine = value; }
        }

        internal RuleVariationsCollection Variations
        {
            get { return this.variations; }
        }

        internal RuleCollection<T> Children
        {
            get { return this.children; }
        }

        //overloaded to retrieve the rule from the rule collection, as a rule store retrieves the instance from the world
        //by its ID.  This will then allow us to do value comparison easily and not rely on reference comparison
        public T this[ConditionChunk condition, Guid outputChunkID]
        {
            get
            {
                HashSet<T> matches = new HashSet<T>();
                Dictionary<Guid, List<T>> lvl2Dict;
                bool found = false;


                //attempt to get the level one dictionary with this output chunk
                //and make sure we found a matching level one container and than a specific rule condition
                if (!rules.TryGetValue(outputChunkID, out lvl2Dict))
                    throw new ArgumentException("There are no rules in the rule collection with the specified output chunk.");

                // A condition that has no true settings adds nothing to matches in the loop below,
                // and is then reported as not found.
                if (condition.Contains(DimensionValuePair.NULL_DV_PAIR) && !lvl2Dict.ContainsKey(DimensionValuePair.NULL_DV_PAIR.WorldID))
                    throw new ArgumentException("There are no condition-less rules in the rule collection with the specified output chunk.");

                //Within the given output chunk ID's container, we check each individual dimension-value pair
                foreach (KeyValuePair<Guid, bool> i in condition.UnboxedSettings)
                {
                    //we actually need to check the rule conditions that matter
                    if (i.Value)
                    {
                        List<T> matching;
                        if (!rules[outputChunkID].TryGetValue(i.Key, out matching))
                            throw new ArgumentException("There are no rules in the rule collection that match the specified condition and output chunk.");

                        //add this matching set and move to the next dimension-value pair
                        if (!found)
                        {//this condition check is just to reduce executions of the else condition below
                            foreach (var val in matching)
                            {
                                matches.Add(val);
                            }
                            found = true;
                        }
                        else
                        {
                            HashSet<T> rem = new HashSet<T>();
                            foreach (var val in matching)
                            {
                                rem.Add(val);
                            }
                            foreach (var val in matches.Where(j => !rem.Contains(j)).ToList())//have to iterate over a copy to remove the items from the actual collection
                            {
                                matches.Remove(val);
                            }
                            if (matches.Count == 0) throw new ArgumentException("There are no rules in the rule collection that match the specified condition and output chunk.");
                        }
                    }
                }

                // Only a survivor with exactly the requested condition is returned.
                foreach (var i in matches)
                    if (i.GeneralizedCondition.Equals(condition))
                        return i;
                throw new ArgumentException("There are no rules in the rule collection that match the specified condition and output chunk.");
            }
        }

        public T this[ConditionChunk condition, Chunk outputChunk]
        {
            //just call the other indexed getter -- there will be no risk of round robin because outputChunk.WorldID is as explicit definition as possible
            get { return this[condition, outputChunk.WorldID]; }
        }

        #endregion

        //Enumerator class for iterating through the right values to get all rules and do copy to properly
        private class Enumerator : IEnumerator<T>
        {
            private Dictionary<Guid, Dictionary<Guid, List<T>>> level1Init;
            private Dictionary<Guid, Dictionary<Guid, List<T>>>.Enumerator level1Enumerator;
            private Dictionary<Guid, List<T>>.Enumerator level2Enumerator;
            private List<T>.Enumerator level3Enumerator;

            /// <summary>
            /// Needed because every rule appears in the list of each pair it requires. Without it,
            /// enumeration would yield duplicates.
            /// </summary>
            private HashSet<T> visited = new HashSet<T>();

            /// <summary>
            /// Primes all three levels so that the first MoveNext starts on the first list. Empty
            /// dictionaries are replaced by empty enumerators.
            /// </summary>
            public Enumerator(Dictionary<Guid, Dictionary<Guid, List<T>>> lvl1)
            {
                level1Init = lvl1;
                level1Enumerator = level1Init.GetEnumerator();
                if (level1Enumerator.MoveNext())
                    level2Enumerator = level1Enumerator.Current.Value.GetEnumerator();
                else level2Enumerator = new Dictionary<Guid, List<T>>().GetEnumerator();
                if (level2Enumerator.MoveNext())
                    level3Enumerator = level2Enumerator.Current.Value.GetEnumerator();
                else level3Enumerator = new List<T>().GetEnumerator();
            }

            public Enumerator(Guid id, Dictionary<Guid, List<T>> lvl2)
            {
                level1Init = new Dictionary<Guid, Dictionary<Guid, List<T>>>();
                level1Init.Add(id, lvl2);
                level1Enumerator = level1Init.GetEnumerator();
                if (level1Enumerator.MoveNext())
                    level2Enumerator = level1Enumerator.Current.Value.GetEnumerator();
                else level2Enumerator = new Dictionary<Guid, List<T>>().GetEnumerator();
                if (level2Enumerator.MoveNext())
                    level3Enumerator = level2Enumerator.Current.Value.GetEnumerator();
                else level3Enumerator = new List<T>().GetEnumerator();
            }

            /// <summary>
            /// Goes forward through lists, then inner dictionaries, then outer dictionaries, and
            /// skips rules already yielded. Changing the dictionaries while this runs makes the
            /// Dictionary enumerators throw.
            /// </summary>
            public bool MoveNext()
            {
                while (true)
                {
                    //go to the next level 3 list if our current is empty
                    if (!level3Enumerator.MoveNext())
                    {
                        //or the next level 2 dictionary if that is empty
                        while (true)
                        {
                            if (level2Enumerator.MoveNext())
                            {
                                //found our list, restart the loop
                                level3Enumerator = level2Enumerator.Current.Value.GetEnumerator();
                                break;
                            }
                                //or the next level 1 dictionary which is surely not empty unless this 
                                //class was initialized with a valid lvl2Dict
                            else if (level1Enumerator.MoveNext())
                            {
                                //get the level 2 dictionary, go clear around
                                level2Enumerator = level1Enumerator.Current.Value.GetEnumerator();
                            }
                            else
                            {
                                //we're done the whole dictionary, stop
                                return false;
                            }
                        }
                    }
                    else if (!visited.Contains(level3Enumerator.Current))
                    {
                        visited.Add(level3Enumerator.Current);
                        return true;
                    }

                    //go again

                }
            }

            public T Current
            {
                get { return level3Enumerator.Current; }
            }

            object IEnumerator.Current
            {
                get { return this.level3Enumerator.Current; }
            }

            /// <summary>
            /// The visited set is cleared, so after Reset every rule is yielded again.
            /// </summary>
            public void Reset()
            {
                visited.Clear();
                level1Enumerator = level1Init.GetEnumerator();
                if (level1Enumerator.MoveNext())
                    level2Enumerator = level1Enumerator.Current.Value.GetEnumerator();
                else level2Enumerator = new Dictionary<Guid, List<T>>().GetEnumerator();
                if (level2Enumerator.MoveNext())
                    level3Enumerator = level2Enumerator.Current.Value.GetEnumerator();
                else level3Enumerator = new List<T>().GetEnumerator();
            }

            void IDisposable.Dispose()
            {
            }
        }


        /// <summary>
        /// Holds generated rule variations keyed by output chunk and then by the condition's hash
        /// code. Rules whose hashes collide share one set and are told apart by condition equality.
        /// </summary>
        [DataContract(Namespace = "CLARIONLibrary")]
        internal class RuleVariationsCollection
        {
            [DataMember(Name = "RuleVariationsFactory")]
            private readonly IRuleFactory<T> factory;

            //change to all level3 sets instead of list to allow for target dimensions to work
            [DataMember(Name = "Rules")]
            private Dictionary<Guid, Dictionary<int, HashSet<T>>> rules = new Dictionary<Guid, Dictionary<int, HashSet<T>>>();

            [DataMember(Name = "Count")]
            private int rcount = 0;
            private bool finalized = false;
            private ReaderWriterLockSlim _flocker = new ReaderWriterLockSlim();
            private ReaderWriterLockSlim _rlocker = new ReaderWriterLockSlim();

            /// <summary>
            /// Reflection fetches the public static Factory property of T. A rule type without one
            /// makes GetProperty return null, and the call then throws.
            /// </summary>
            internal RuleVariationsCollection()
            {//get the factory from the rule's static factory property
                //since C# does not support abstract static methods
                factory = (IRuleFactory<T>)typeof(T).GetProperty("Factory", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).GetValue(null, null);
            }

            /// <summary>
            /// Makes one variation per condition setting, each with exactly that one setting
            /// inverted. For example, four settings give up to four candidates. A candidate is kept
            /// only if no dimension ends up with every value excluded and the condition is not
            /// match-all.
            /// </summary>
            internal void GenerateVariations(T rule)
            {
                //we have to basically mix up a rule until it ends up at the cardinality of the original rule - 1
                //and its not already in the collections and add it to all collections
                //otherwise don't mess with it
                //this has to happen until we have exhausted all possible matches to make sure every variation 
                //exists in this collection

                /*The actual specification now:
                 * 
                 * 
                 * Create the inverse of each condition on its own, adding a dimension value pair
                 * with the similarity value if it satisfies cardinality constraints
                 * (Each set will create n-1 variations -- with various combinations of matching and not matching
                 * one condition while all others are matching, i.e.:
                 * 
                 * DVA, DVB, DVC. DVD -> DVA, Inv(DVB), DVC, DVD is one of three possibilities
                 * 
                 * }*/
                _rlocker.EnterWriteLock();
                //Single loop with inverted conditions

                foreach (KeyValuePair<Guid, bool> rd in rule.GeneralizedCondition.UnboxedSettings)
                {
                    // FactoryParameters is passed so that the blank rule has the same output and
                    // settings as the source.
                    T newRule = factory.Generate(rule.FactoryParameters);//get a blank rule of the current rule type
                    //add all the conditions to the new rule
                    //if the generalcondition idpair value is the inverted condition on rd, add it to both
                    foreach (KeyValuePair<Guid, bool> rv in rule.GeneralizedCondition.UnboxedSettings)
                    {
                        if (rd.Key == rv.Key)
                            //inverting the conditions this time, then we base the similarity match
                            //on the attention relative importance
                            newRule.GeneralizedCondition.Add(World.GetWorldObject(rd.Key), !rd.Value);
                        else
                            newRule.GeneralizedCondition.Add(World.GetWorldObject(rv.Key), rv.Value);
                    }

                    //check cardinality constraint
                    int count = (from t in newRule.GeneralizedCondition group t by t.Dimension into d select d.All(g => !newRule.GeneralizedCondition[g])).Count(c => c);
                    // count is the number of dimensions whose values are all set false. Any such
                    // dimension could never be satisfied, so the candidate is rejected.
                    if (count == 0 && !newRule.GeneralizedCondition.IsMatchAll)
                    {//good to go, check for existing rule, and add it at the very least to the rule store, 
                        //to the lower generalization collection as well if necessary
                        newRule.Commit();
                        // Add returns an existing equal variation when there is one. The back link
                        // and the variation entry must use the returned instance, so that shared
                        // variations carry links to every source rule.
                        newRule = this.Add(newRule);
                        newRule.BackLinks.Add(rule);
                        ((IRefineable<T>)rule).VariationsLock.EnterWriteLock();
                        ((IRefineable<T>)rule).Variations.Add(newRule);
                        ((IRefineable<T>)rule).VariationsLock.ExitWriteLock();
                    }

                }
                ((IRefineable<T>)rule).HasVariations = true;
                _rlocker.ExitWriteLock();
            }

            /// <summary>
            /// Runs under the rule lock, so it cannot overlap variation generation or pruning.
            /// </summary>
            internal void RemoveVariation(T rule)
            {
                _rlocker.EnterWriteLock();
                Remove(rule);
                _rlocker.ExitWriteLock();
            }

            /// <summary>
            /// A variation is dropped only when its last back link is gone, because variations are
            /// shared between source rules.
            /// </summary>
            internal void RemoveVariations(T rule)
            {
                _rlocker.EnterWriteLock();
                //remove the back links from all variations and remove the variation if its link to the the original is removed
                ((IRefineable<T>)rule).VariationsLock.EnterReadLock();
                foreach (var r in ((IRefineable<T>)rule).Variations)
                {
                    r.BackLinks.Remove(rule);
                    if (r.BackLinks.Count == 0)
                    {
                        Remove(r);
                    }
                }
                ((IRefineable<T>)rule).VariationsLock.ExitReadLock();
                // The rule lock is released before the source's own variation list is cleared.
                _rlocker.ExitWriteLock();

                //try to get a write lock for this rule
                ((IRefineable<T>)rule).VariationsLock.EnterWriteLock();
                //if it gets it, clear the variations collection
                ((IRefineable<T>)rule).Variations.Clear();
                ((IRefineable<T>)rule).VariationsLock.ExitWriteLock();
                ((IRefineable<T>)rule).HasVariations = false;
            }

            /// <summary>
            /// Item1 is the source rule and Item2 is the variation being promoted.
            /// </summary>
            internal void RemoveBackLinks(Tuple<T, T> r)
            {
                //try to get a write lock for this rule
                ((IRefineable<T>)r.Item1).VariationsLock.EnterWriteLock();
                //if it gets it, remove second rule from the variations collection of the first rule
                if (r.Item1 is IRefineable<T>)
                    ((IRefineable<T>)r.Item1).Variations.Remove(r.Item2);
                //release the write lock
                ((IRefineable<T>)r.Item1).VariationsLock.ExitWriteLock();
            }

            /// <summary>
            /// Only rules not in the main store are updated, which means variations and rules in
            /// child stores.
            /// </summary>
            internal void UpdateMatchStatistics(double feedback, SensoryInformation currentInput, Guid chosenOutputChunkID, double increment = 1.0)
            {
                _flocker.EnterReadLock();
                if (!finalized)
                {
                    _rlocker.EnterReadLock();
                    if (rules.ContainsKey(chosenOutputChunkID))
                    {
                        // Materialised with ToList so the rule lock can be released before the
                        // per-rule updates run.
                        IEnumerable<T> rs = rules[chosenOutputChunkID].Select(t => t.Value.Where(t2 => !t2.InRuleStore)).SelectMany(e => e).ToList();
                        _rlocker.ExitReadLock();
                        foreach (T r in rs)
                        {
                            if (r.IsEligible(currentInput))
                            {
                                r.UpdateMatchStatistics(feedback, currentInput, chosenOutputChunkID, increment);
                            }
                        }
                    }
                    else _rlocker.ExitReadLock();
                }
                _flocker.ExitReadLock();
            }

            /// <summary>
            /// Returns the stored instance, or null when the collection has been flushed. A
            /// duplicate is detected by hash bucket and then by condition equality.
            /// </summary>
            private T Add(T rule)
            {
                _flocker.EnterReadLock();
                T addedRule = null;
                if (!finalized)
                {
                    //attempt to get the level one dictionary with this output chunk
                    Dictionary<int, HashSet<T>> hashedRules;
                    //get the level3 container, check to make sure the rule we are adding doesn't already exist
                    HashSet<T> pRules;
                    if (!rules.TryGetValue(rule.OutputChunkID, out hashedRules))
                    {
                        hashedRules = new Dictionary<int, HashSet<T>>();

                        //create level3 container and add rule
                        pRules = new HashSet<T>();
                        pRules.Add(rule);
                        hashedRules.Add(rule.GeneralizedCondition.GetHashCode(), pRules);
                        //add it to the level 1 dictionary -- we're generalizing the output chunk
                        rules.Add(rule.OutputChunkID, hashedRules);

                        rcount++;
                        addedRule = rule;
                    }
                    else
                    {
                        //get the level3 container, check to make sure the rule we are adding doesn't already exist
                        if (!hashedRules.TryGetValue(rule.GeneralizedCondition.GetHashCode(), out pRules))
                        {
                            //add new rule to list
                            pRules = new HashSet<T>();
                            pRules.Add(rule);
                            hashedRules.Add(rule.GeneralizedCondition.GetHashCode(), pRules);

                            rcount++;
                            addedRule = rule;
                        }
                        else
                        {
                            foreach (var r in pRules)
                            {
                                if (r.GeneralizedCondition.Equals(rule.GeneralizedCondition))
                                {
                                    addedRule = r; break;
                                }
                            }
                            // The hash matched but no condition is equal, so this is a collision.
                            // The new rule joins the others of that hash in pRules.
                            if (addedRule == null)
                            {
                                pRules.Add(rule);
                                addedRule = rule;
                                rcount++;
                            }
                        }
                    }
                }
                _flocker.ExitReadLock();
                return addedRule;
            }

            /// <summary>
            /// Finds the bucket by the condition's current hash. If the condition changed after the
            /// rule was added, the rule will not be found.
            /// </summary>
            private bool Remove(T rule)
            {
                _flocker.EnterReadLock();
                bool retVal = false;
                if (!finalized)
                {
                    //we have it stored somewhere in our rule base
                    if (rules.ContainsKey(rule.OutputChunkID) &&
                        rules[rule.OutputChunkID].ContainsKey(rule.GeneralizedCondition.GetHashCode()) &&
                        rules[rule.OutputChunkID][rule.GeneralizedCondition.GetHashCode()].Contains(rule))
                    {
                        retVal = rules[rule.OutputChunkID][rule.GeneralizedCondition.GetHashCode()].Remove(rule);

                        if (rules[rule.OutputChunkID][rule.GeneralizedCondition.GetHashCode()].Count == 0)
                        {
                            rules[rule.OutputChunkID].Remove(rule.GeneralizedCondition.GetHashCode());

                            if (rules[rule.OutputChunkID].Count == 0)
                                rules.Remove(rule.OutputChunkID);
                        }

                        if (retVal) rcount--;
                    }
                }

                _flocker.ExitReadLock();
                return retVal;
            }

            /// <summary>
            /// After a flush, rules is null and Add and Remove do nothing. GetEnumerator would then
            /// throw NullReferenceException.
            /// </summary>
            internal void Flush()
            {
                _flocker.EnterWriteLock();
                rules = null;
                finalized = true;
                _flocker.ExitWriteLock();
            }

            #region Properties

            public int Count
            {
                get { return rcount; }
            }
            #endregion

            #region IRuleCollection<T> Members


            /// <summary>
            /// This is an iterator without locking, so changes made during iteration make the
            /// dictionary and hash set enumerators throw.
            /// </summary>
            public IEnumerator<T> GetEnumerator()
            {
                foreach (Dictionary<int, HashSet<T>> r1 in rules.Values)
                    foreach (HashSet<T> r2 in r1.Values)
                        foreach (T r3 in r2)
                            yield return r3;
            }
            #endregion


            [OnDeserialized()]
            private void CompleteDeserialization(StreamingContext sc)
            {
                finalized = false;
                _flocker = new ReaderWriterLockSlim();
                _rlocker = new ReaderWriterLockSlim();
            }

            public override string ToString()
            {
                return typeof(T).ToString() + " Variations Collection\r\n\tNumber of rules in collection = " + rcount;
            }
        }
    }
}
