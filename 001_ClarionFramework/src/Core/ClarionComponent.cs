using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;

namespace Clarion.Framework.Core
{
    /// <summary>
    /// An internal that an agent commits to one of its subsystems and retracts from it.
    /// </summary>
    public interface ICommitable
    {
        void Commit();
        void Retract();
    }

    /// <summary>
    /// A component that can tell when it should be deleted.
    /// </summary>
    public interface IDeletable
    {
        bool CheckDeletion(long currentTimeStamp);
    }

    public delegate bool DeletionChecker(long currentTimeStamp, Rule rule);

    public delegate bool PositiveMatchDeterminer(ActivationCollection input, Rule rule);

    public delegate bool EligibilityChecker(ActivationCollection input, ClarionComponent component);

    public delegate T RuleGeneralizer<T>(T rule, Rule matchAll, T maxVariation, double threshold1, double threshold2);

    public delegate T RuleSpecializer<T>(T rule, Rule matchAll, T maxVariation, double threshold1, double threshold2);

    public delegate double SupportCalculator(ActivationCollection currentInput, Rule rule);

    public interface IRuleFactory<out T>
    {
        T Generate(params object[] parameters);
    }

    public interface IActionRuleFactory<out T> : IRuleFactory<T> { }

    public interface IimplicitComponentFactory<out T>
    {
        T Generate(params object[] parameters);
    }

    /// <summary>
    /// A rule that keeps variations of itself for refinement.
    /// </summary>
    public interface IRefineable<T>
    {
        ICollection<T> Variations { get; }
        ReaderWriterLockSlim VariationsLock { get; }
        bool HasVariations { get; set; }
    }

    public interface ITrainable
    {
        void Learn();
    }

    /// <summary>
    /// A component trained by the feedback for the output that was chosen from it.
    /// </summary>
    public interface IReinforcementTrainable : ITrainable
    {
        Guid ChosenOutput { get; set; }
        double Feedback { get; set; }
    }

    /// <summary>
    /// A component that learns from the input that follows its choice.
    /// </summary>
    public interface IHandlesNewInput
    {
        SensoryInformation NewInput { get; set; }
    }

    public interface IExtractsRules
    {
        bool CheckExtraction();
    }

    public interface ITracksMatchStatistics
    {
        void UpdateMatchStatistics(double feedback, SensoryInformation si, Guid chosenAction, double weight);
    }

    /// <summary>
    /// Base of the rules, networks, drives and modules an agent holds.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public abstract class ClarionComponent : ICommitable
    {
        /// <summary>
        /// Base of every component's parameters. A global instance follows the changes made to
        /// the other global instances of its type.
        /// </summary>
        [DataContract(Namespace = "CLARIONLibrary")]
        public class ClarionComponentParameters
        {
            [DataMember(Name = "IsGlobal")]
            private readonly bool isGlobal;
            private static bool g_pEvent_Invoked = false;

            public ClarionComponentParameters(bool isGlobal = false)
            {
                this.isGlobal = isGlobal;
            }

            public ClarionComponentParameters(ClarionComponentParameters p, bool isGlobal = false) : this(isGlobal) { }

            protected bool IsGlobal { get { return isGlobal; } }

            /// <summary>
            /// Set while a global change is being passed on, so that handlers do not raise it again.
            /// </summary>
            protected static bool ParameterChange_EventInvoked { get { return g_pEvent_Invoked; } set { g_pEvent_Invoked = value; } }

            /// <summary>
            /// Applies each requested change to the property of that name, the most derived one
            /// where a property is hidden by another of the same name.
            /// </summary>
            protected void Global_OnParameterChanged(object sender, ParameterChangeRequestedEventArgs e)
            {
                if (sender == this)
                    return;
                foreach (ParameterTuple p in e.Parameters)
                {
                    PropertyInfo property = null;
                    for (Type t = GetType(); t != null && property == null; t = t.BaseType)
                        property = t.GetProperty(p.NAME, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (property == null)
                        throw new ArgumentException("A global parameter with the name " + p.NAME + " could not be found in the global parameters class");
                    property.SetValue(this, p.VALUE, null);
                }
            }
        }

        [DataMember(Name = "Parameters")]
        private readonly ClarionComponentParameters pars;
        [DataMember(Name = "EligibilityChecker")]
        private readonly EligibilityChecker elChecker;
        private bool isReadOnly;

        protected ClarionComponent(ClarionComponentParameters pars, EligibilityChecker elChecker = null)
        {
            this.pars = pars;
            this.elChecker = elChecker;
        }

        public ClarionComponentParameters Parameters { get { return pars; } }

        /// <summary>
        /// The arguments the component was generated from, so that an equal blank one can be made.
        /// </summary>
        public object[] FactoryParameters { get; set; }

        public EligibilityChecker EligibilityCheckerDelegate { get { return elChecker; } }

        public long LastEligibleTimeStamp { get; set; }

        public bool IsMatchAll { get; set; }

        /// <summary>
        /// Whether the component is committed, and so in use and not to be changed.
        /// </summary>
        public bool IsReadOnly { get { return isReadOnly; } }

        public virtual void Commit()
        {
            isReadOnly = true;
        }

        public virtual void Retract()
        {
            isReadOnly = false;
        }

        /// <summary>
        /// Whether the component takes part for this input, as its eligibility checker says
        /// (always, without one).
        /// </summary>
        public virtual bool IsEligible(ActivationCollection si)
        {
            return elChecker == null || elChecker(si, this);
        }
    }
}
