/*
 * Defines a concrete refineable action rule whose constructor is protected, so instances are built
 * through the nested factory reached by the static Factory property. Generate sorts an untyped
 * argument list by runtime type, requires an action chunk, makes a new parameters object, passes
 * everything to the base rule and then records the arguments it used on FactoryParameters.
 */
using Clarion.Framework.Core;
using Clarion.Framework.Templates;
using System.Runtime.Serialization;
using System;
using System.Collections.Generic;

namespace Clarion.Framework
{
    /// <summary>
    /// Implicit Level Refineable action rule.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class RefineableActionRule : RefineableActionRule<RefineableActionRule>
    {
        /// <summary>
        /// Factory object for RefineableActionRule rules. Standard rule factory interface. 
        /// </summary>
        /// <see href="Clarion.Framework.RefineableActionRule.RefineableActionRuleFactory"/>
        public static RefineableActionRuleFactory Factory
        {
            get
            {
                return factory;
            }
        }
        /// <summary>
        /// One factory instance is created when the type initializes and shared by every caller of
        /// Factory.
        /// </summary>
        static readonly RefineableActionRuleFactory factory = new RefineableActionRuleFactory();
        /// <summary>
        /// Any delegate left null is passed to the base constructor unchanged.
        /// </summary>
        protected RefineableActionRule(RefineableActionRuleParameters pars, ActionChunk actionChunk, PositiveMatchDeterminer matchMethod = null, RuleGeneralizer<RefineableActionRule> generalizationMethod = null,
                                         RuleSpecializer<RefineableActionRule> specializationMethod = null, DeletionChecker deletionMethod = null, EligibilityChecker elMethod = null)
            : base(pars, actionChunk, matchMethod, generalizationMethod, specializationMethod, deletionMethod, elMethod)
        {
            return;
        }

        /// <summary>
        /// Factory object for RefineableActionRule rules. Standard rule factory interface. 
        /// 
        /// Has a <see cref="RefineableActionRuleFactory.Generate"/> method for generating RefineableActionRule objects.
        /// 
        /// </summary>
        public class RefineableActionRuleFactory : IActionRuleFactory<RefineableActionRule>
        {
            /// <summary>
            /// Generates and returns a RefineableActionRule with the specified rule parameters.
            /// </summary>
            /// <param name="parameters">
            /// A variable length list of parameters that sets up the basic RefineableActionRule any combination of actionChunk, matchMethod, generalizationMethod,
            /// specializationMethod, deletionMethod, elligibilityMethod, and factoryParameters object.  
            /// </param>
            public RefineableActionRule Generate(params object[] parameters)
            {
                PositiveMatchDeterminer pm = null;
                ActionChunk ac = null;
                RuleGeneralizer<RefineableActionRule> gm = null;
                RuleSpecializer<RefineableActionRule> sm = null;
                DeletionChecker dm = null;
                EligibilityChecker em = null;
                RefineableActionRuleParameters pars = null;

                // Arguments are matched by runtime type in the order given, so a later argument of
                // the same type overwrites an earlier one. Null elements and arguments of any
                // other type are skipped without error.
                foreach (var parameter in parameters)
                {
                    if (parameter is ActionChunk) ac = ((ActionChunk)parameter);
                    else if (parameter is PositiveMatchDeterminer) pm = ((PositiveMatchDeterminer)parameter);
                    else if (parameter is RuleGeneralizer<RefineableActionRule>) gm = ((RuleGeneralizer<RefineableActionRule>)parameter);
                    else if (parameter is RuleSpecializer<RefineableActionRule>) sm = ((RuleSpecializer<RefineableActionRule>)parameter);
                    else if (parameter is DeletionChecker) dm = ((DeletionChecker)parameter);
                    else if (parameter is EligibilityChecker) em = ((EligibilityChecker)parameter);
                    else if (parameter is RefineableActionRuleParameters) pars = ((RefineableActionRuleParameters)parameter);
                }

                // The action chunk is the only required argument; every other argument may be
                // omitted.
                if (ac == null) throw new System.ArgumentException("The action chunk associated with the rule MUST be specified as a parameter for the rule to be generated.");

                // The rule always gets a new parameters object, built from GlobalParameters when
                // the caller passed none, or from the caller's parameters otherwise. The caller's
                // object is therefore never the one the rule holds.
                if (pars == null) pars = new RefineableActionRuleParameters(GlobalParameters, false);
                else pars = new RefineableActionRuleParameters(pars, false);

                // The constructor is protected, but this nested class can still call it.
                var newRule = new RefineableActionRule(pars, ac, pm, gm, sm, dm, em);

                // The recorded list holds the new parameters object first and the chunk second,
                // followed by only the non-null optional delegates in a fixed order. For example,
                // Generate(chunk, matcher) records [pars, chunk, matcher], with pars being the
                // copy made above.
                var fp = new List<object>();
                fp.Add(pars);
                fp.Add(ac);
                if (pm != null) fp.Add(pm);
                if (gm != null) fp.Add(gm);
                if (sm != null) fp.Add(sm);
                if (dm != null) fp.Add(dm);
                if (em != null) fp.Add(em);

                // FactoryParameters is set after construction, so the base constructor runs before
                // this list exists.
                newRule.FactoryParameters = fp.ToArray();

                return newRule;
            }

            public RefineableActionRuleFactory()
            {
            }
        }
    }
}
