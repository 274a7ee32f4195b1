/*
 * Turns vault workflow data into one shape, WorkflowState, from three sources: plain COM states,
 * COM state transitions, and JSON transition records. For plain states, FromState and Transition
 * stay null. For transitions, ID holds the target state and Transition holds the transition's own
 * id. ParseCollection converts a whole collection from either state source.
 * WorkflowStateTransition pairs a transition id with the version comment to apply when that
 * transition is taken.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Web;
using System.Security.Cryptography;
using System.Reflection.Emit;
using System.Linq;
using System.Linq.Expressions;
using CyviRelAPI;
using System.Dynamic;

namespace CyviRel.Web.Service.Structs
{
    [Serializable]
    public class WorkflowState
    {
        public string Name;
        public int ID;
        /// <summary>
        /// The attribute only declares a default for serializers and designers; it does not assign
        /// the field.
        /// </summary>
        [DefaultValue(false)]
        public bool Selectable;
        public int? FromState;
        public int? Transition;

        // For individual states
        public WorkflowState(CyviRelAPI.State state)
        {
            this.Name = state.Name;
            this.ID = state.ID;
            this.Selectable = state.Selectable;
        }

        // For transitions from MFAPIJSON for newer Vault versions

        public WorkflowState(Structs.CyviRelAPIJSON.CMFStateTransitionBasic data)
        {
            this.Name = data.name;
            // ID takes the destination state, so a transition and a plain state with the same ID
            // refer to the same target state.
            this.ID = data.toState;
            this.FromState = data.fromState;
            this.Selectable = data.selectable;
            this.Transition = data.id;
        }

        // For transitions from COM for older vault versions
        public WorkflowState(CyviRelAPI.StateTransitionForClient stateTransition)
        {
            this.Name = stateTransition.Name;
            this.ID = stateTransition.ToState;
            this.FromState = stateTransition.FromState;
            this.Selectable = stateTransition.Selectable;
            this.Transition = stateTransition.ID;
        }

        // Parser
        public static WorkflowState[] ParseCollection(CyviRelAPI.States states)
        {
            List<WorkflowState> returnData = new List<WorkflowState>();
            foreach (CyviRelAPI.State state in states)
            {
                returnData.Add(new WorkflowState(state));
            }
            return returnData.ToArray();
        }

        public static WorkflowState[] ParseCollection(CyviRelAPIJSON.CMFStateTransitionBasic[] states)
        {
            // A null JSON array gives an empty array, so callers never receive null.
            if (states == null)
            {
                return new WorkflowState[0];
            }
            return states.Select(state =>
            {
                return new WorkflowState(state);
            }).ToArray();
        }
    }

    /// <summary>
    /// State transition which can be used to set version comment if the state transition is changed.
    /// </summary>
    public class WorkflowStateTransition
    {
        public int Transition { get; set; }
        public string VersionComment { get; set; }
    }
}
