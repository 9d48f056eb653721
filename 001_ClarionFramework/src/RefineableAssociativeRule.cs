using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Clarion.Framework.Core;
using Clarion.Framework.Templates;

namespace Clarion.Framework
{
    /// <summary>
    /// Instances are created through Factory, as the constructor is protected.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class RefineableAssociativeRule : Templates.RefineableAssociativeRule<RefineableAssociativeRule>
    {
        /// <summary>
        /// Factory for producing instances of this rule template
        /// </summary>
        private static readonly RefineableAssociativeRuleFactory factory = new RefineableAssociativeRuleFactory();


        /// <summary>
        /// The factory that should be used to generate instances of this rule when using 
        /// a top-down modeling approach.
        /// </summary>
        public static RefineableAssociativeRuleFactory Factory { get { return factory; } }

        /// <summary>
        /// Protected constructor to prevent users from accidentally generating instances of this rule without using the factory.
        /// </summary>
        protected RefineableAssociativeRule(RefineableAssociativeRuleParameters pars, Chunk conclusion, PositiveMatchDeterminer matchMethod = null,
            RuleGeneralizer<RefineableAssociativeRule> generalizationMethod = null, RuleSpecializer<RefineableAssociativeRule> specializationMethod = null,
            DeletionChecker deletionMethod = null, EligibilityChecker elMethod = null)
            : base(pars, conclusion, matchMethod, generalizationMethod, specializationMethod, deletionMethod, elMethod)
        {
        }

        /******************************************
         * 
         *  Factory
         *  
         * ****************************************/

        /// <summary>
        /// A factory for producing this kind of rule
        /// </summary>
        public class RefineableAssociativeRuleFactory : Templates.IAssociativeRuleFactory<RefineableAssociativeRule>
        {
            /// <summary>
            /// Using the information supplied by the parameters passed into the factory, generate a new instance
            /// of the rule template.
            /// </summary>
            /// <param name="parameters">A set of parameters that define the structure of this instance</param>
            /// <returns>A generated rule instance of the desired type</returns>
            public RefineableAssociativeRule Generate(params object[] parameters)
            {
                PositiveMatchDeterminer match = null;
                Chunk conclusion = null;
                RuleGeneralizer<RefineableAssociativeRule> gen = null;
                RuleSpecializer<RefineableAssociativeRule> spec = null;
                DeletionChecker del = null;
                EligibilityChecker el = null;
                RefineableAssociativeRuleParameters pars = null;

                // Arguments are sorted by type, not position, so order is free; a later argument
                // of the same type replaces an earlier one, nulls and unrecognised types are
                // skipped silently.
                foreach (object p in parameters)
                {
                    // Chunk is tested first, so an argument that is also another recognised type
                    // is taken as the conclusion.
                    if (p is Chunk) conclusion = p as Chunk;
                    else if (p is PositiveMatchDeterminer) match = p as PositiveMatchDeterminer;
                    else if (p is RuleGeneralizer<RefineableAssociativeRule>) gen = p as RuleGeneralizer<RefineableAssociativeRule>;
                    else if (p is RuleSpecializer<RefineableAssociativeRule>) spec = p as RuleSpecializer<RefineableAssociativeRule>;
                    else if (p is DeletionChecker) del = p as DeletionChecker;
                    else if (p is EligibilityChecker) el = p as EligibilityChecker;
                    else if (p is RefineableAssociativeRuleParameters) pars = p as RefineableAssociativeRuleParameters;
                }

                // Only the conclusion is required; each method left null goes to the base
                // constructor as null.
                if (conclusion == null) throw new ArgumentException("The conclusion chunk associated with the rule MUST be specified as a parameter for the rule to be generated.");

                // The rule always gets its own parameter copy built with false, from the globals
                // when none was passed, so edits to one rule never reach the shared defaults or
                // another rule made from the same parameters object.
                if (pars == null) pars = new RefineableAssociativeRuleParameters(GlobalParameters, false);
                else pars = new RefineableAssociativeRuleParameters(pars, false); // clone the parameters - local defaults should not be locked.

                RefineableAssociativeRule rule = new RefineableAssociativeRule(pars, conclusion, match, gen, spec, del, el);

                // The stored list starts with the cloned parameters, not the ones passed in, then
                // the conclusion; methods follow only when given, so the array holds two to seven
                // entries.
                List<object> factoryParameters = new List<object>();
                factoryParameters.Add(pars);
                factoryParameters.Add(conclusion);
                if(match != null) factoryParameters.Add(match);
                if (gen != null) factoryParameters.Add(gen);
                if (spec != null) factoryParameters.Add(spec);
                if (del != null) factoryParameters.Add(del);
                if (el != null) factoryParameters.Add(el);

                // Keeping the settings on the rule lets the same arguments be fed back to Generate
                // to rebuild an equivalent rule.
                rule.FactoryParameters = factoryParameters.ToArray();
                return rule;
            }

        }
    }
}
