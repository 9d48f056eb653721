/*
 * Checks the top-level rule store directly, outside any agent. Each test builds a fresh store
 * through its non-public constructor, fills it with rules whose conditions require one light value
 * and exclude others, and asserts what adding, removing, looking up and gathering candidates do.
 * The agent field is used only to make sensory information and to supply an agent ID for the
 * candidate lookup, and Dispose ends it after each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Clarion;
using Clarion.Framework;
using Clarion.Framework.Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rule store of the ACS top level: rules added, looked up, removed and offered as
    /// candidates for an input, with the variations it makes of refineable rules.
    /// </summary>
    public class RuleCollectionTests : IDisposable
    {
        private readonly Agent agent = World.NewAgent("ruler");
        private readonly ExternalActionChunk go = World.NewExternalActionChunk("go");
        private readonly DimensionValuePair on = World.NewDimensionValuePair("light", "on");
        private readonly DimensionValuePair dim = World.NewDimensionValuePair("light", "dim");
        private readonly DimensionValuePair off = World.NewDimensionValuePair("light", "off");

        public void Dispose()
        {
            agent.Die();
        }

        /// <summary>
        /// A new top-level store, made with the constructor the subsystem uses.
        /// </summary>
        private static RuleCollection<T> NewStore<T>() where T : Rule
        {
            // The constructor is not public, so Activator must be asked to search non-public
            // instance constructors. The single argument, false, is the one this test passes to
            // get a top-level store, and the cast fails if a different type comes back.
            return (RuleCollection<T>)Activator.CreateInstance(typeof(RuleCollection<T>), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { false }, null);
        }

        /// <summary>
        /// Builds an uncommitted rule for the shared action whose condition requires the allowed
        /// value to be true and each excluded value to be false.
        /// </summary>
        private RefineableActionRule NewRule(DimensionValuePair allowed, params DimensionValuePair[] excluded)
        {
            RefineableActionRule r = RefineableActionRule.Factory.Generate(go);
            r.GeneralizedCondition.Add(allowed, true);
            foreach (DimensionValuePair dv in excluded)
                r.GeneralizedCondition.Add(dv, false);
            return r;
        }

        [Fact]
        public void RulesAddedFromTwoThreadsAtOnceAreAllStoredAndCounted()
        {
            RuleCollection<RefineableActionRule> store = NewStore<RefineableActionRule>();
            List<RefineableActionRule> rules = Enumerable.Range(0, 400).Select(i => NewRule(on)).ToList();
            // Each of the 400 rules gets its own mark value, so no two conditions are alike and
            // the expected count of 400 does not depend on how the store treats rules with equal
            // conditions.
            for (int i = 0; i < rules.Count; i++)
                rules[i].GeneralizedCondition.Add(World.NewDimensionValuePair("mark", i), true);
            Exception error = null;
            // The barrier releases both threads together, so their Add calls overlap instead of
            // running one after the other.
            Barrier start = new Barrier(2);
            Thread[] threads = Enumerable.Range(0, 2).Select(t => new Thread(() =>
            {
                start.SignalAndWait();
                try
                {
                    // Thread 0 adds the even-indexed rules and thread 1 the odd ones, 200 each, so
                    // together they add every rule exactly once.
                    foreach (RefineableActionRule r in rules.Where((r, i) => i % 2 == t))
                        store.Add(r);
                }
                catch (Exception e)
                {
                    // An exception on a worker thread would not fail the test by itself, so it is
                    // kept here and asserted null once both threads have joined.
                    error = e;
                }
            }) { IsBackground = true }).ToArray();
            foreach (Thread t in threads)
                t.Start();
            // Joining with a timeout turns a deadlock into a failed assertion instead of a hung
            // run, and the background flag lets the process exit even then.
            foreach (Thread t in threads)
                Assert.True(t.Join(TimeSpan.FromSeconds(30)));

            Assert.Null(error);
            Assert.Equal(rules.Count, store.Count);
            Assert.True(rules.All(store.Contains));
        }

        [Fact]
        public void RemovingARuleTheStoreDoesNotHoldLeavesTheCount()
        {
            RuleCollection<RefineableActionRule> store = NewStore<RefineableActionRule>();
            RefineableActionRule stored = NewRule(on);
            store.Add(stored);

            // This rule has the same condition but is a different instance that was never added,
            // so removing it must fail and leave the count at 1.
            Assert.False(store.Remove(NewRule(on)));
            Assert.Equal(1, store.Count);
            Assert.True(store.Remove(stored));
            Assert.Equal(0, store.Count);
        }

        [Fact]
        public void AConditionlessRuleReplacesTheOneBeforeItForItsActionWithoutRaisingTheCount()
        {
            RuleCollection<FixedRule> store = NewStore<FixedRule>();
            FixedRule first = FixedRule.Factory.Generate(go), second = FixedRule.Factory.Generate(go);
            // Neither FixedRule has a condition, so the second replaces the first and adding it
            // again changes nothing, leaving exactly one rule: the second.
            store.Add(first);
            store.Add(second);
            store.Add(second);

            Assert.Equal(1, store.Count);
            Assert.Same(second, Assert.Single(store));
        }

        [Fact]
        public void ARuleIsContainedOnlyWhenAStoredRuleHasItsCondition()
        {
            RuleCollection<RefineableActionRule> store = NewStore<RefineableActionRule>();
            store.Add(NewRule(on));

            // The stored rule requires only on, so a rule that also excludes off has a different
            // condition and is not contained.
            Assert.False(store.Contains(NewRule(on, off)));
        }

        [Fact]
        public void ALookupFindsOnlyARuleWithTheConditionAsked()
        {
            RuleCollection<RefineableActionRule> store = NewStore<RefineableActionRule>();
            store.Add(NewRule(on));
            RefineableActionRule found;

            // Neither a stricter condition nor the empty condition of a fresh rule finds the
            // stored rule, whose condition requires on alone.
            Assert.False(store.TryGetValue(NewRule(on, off).GeneralizedCondition, go.WorldID, out found));
            Assert.False(store.TryGetValue(RefineableActionRule.Factory.Generate(go).GeneralizedCondition, go.WorldID, out found));
        }

        /// <summary>
        /// The two variations of this rule (dim allowed too, off allowed too) have conditions of
        /// equal hash.
        /// </summary>
        [Fact]
        public void EveryVariationOfARuleLeavesTheStoreWithIt()
        {
            RuleCollection<RefineableActionRule> store = NewStore<RefineableActionRule>();
            RefineableActionRule r = NewRule(on, dim, off);
            store.Add(r);
            Assert.Equal(2, r.Variations.Count);

            Assert.True(store.Remove(r));
            // The variations count is visible only through ToString, so the text is matched.
            // Removing the rule must drop both of its variations.
            Assert.Contains("Number of rules in the variations collection = 0", store.ToString());
        }

        [Fact]
        public void EveryActiveInputBringsTheRulesThatRequireItIntoTheCandidates()
        {
            RuleCollection<RefineableActionRule> store = NewStore<RefineableActionRule>();
            DimensionValuePair wall = World.NewDimensionValuePair("wall", "ahead"), food = World.NewDimensionValuePair("food", "ahead");
            RefineableActionRule byWall = NewRule(wall), byFood = NewRule(food);
            store.Add(byWall);
            store.Add(byFood);
            SensoryInformation si = World.NewSensoryInformation(agent);
            // Both values are at the agent's maximum activation, so each rule's single required
            // value is fully active. The candidates are compared as sets because their order is
            // not asserted.
            si.Add(wall, agent.Parameters.MAX_ACTIVATION);
            si.Add(food, agent.Parameters.MAX_ACTIVATION);

            Assert.Equal(new HashSet<RefineableActionRule> { byWall, byFood }, new HashSet<RefineableActionRule>(store.GetCandidates(si, agent.WorldID)));
        }
    }
}
