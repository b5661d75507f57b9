/*
 * A state used by FsmActiveFsm. It holds a transition table keyed by event id, a default handler
 * that the machine calls for events with no table entry, and optional entry and leave handlers
 * that the machine runs around a state change. AddTransitionFn fills the table. The machine reads
 * it through TryGetTransition and uses the handler's result index to pick a target from that
 * entry's array.
 */
using System.Collections.Generic;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// A state: its transitions (event id -> handler and 1 to 3 targets), its default transition for events
    /// it has no entry for, and optional entry and leave handlers.
    /// </summary>
    public sealed class FsmState
    {
        private readonly FsmStateId _id;
        private readonly StateTransitionHandler _defaultTransition;
        /// <summary>
        /// FsmEventId equality compares kind, enum type and index, so separately constructed ids
        /// for the same enum member find the same entry.
        /// </summary>
        private readonly Dictionary<FsmEventId, Transition> _transitions = new Dictionary<FsmEventId, Transition>();

        public FsmState(FsmStateId id, StateTransitionHandler defaultTransition)
        {
            _id = id;
            _defaultTransition = defaultTransition;
        }

        public FsmStateId Id
        {
            get { return _id; }
        }

        public int EnumIndex
        {
            get { return _id.EnumIndex; }
        }

        public string Name
        {
            get { return _id.Name; }
        }

        public StateEntryHandler EntryHandler { get; set; }

        public StateLeaveHandler LeaveHandler { get; set; }

        internal StateTransitionHandler DefaultTransition
        {
            get { return _defaultTransition; }
        }

        public void AddTransitionFn(FsmEventId id, StateTransitionHandler handler, params FsmState[] targets)
        {
            // A later call for the same event id replaces the earlier entry. Null targets become
            // an empty array; with an empty array, any handler result other than "stay" makes the
            // machine throw for an out-of-range index.
            _transitions[id] = new Transition(handler, targets ?? new FsmState[0]);
        }

        internal bool TryGetTransition(FsmEventId id, out StateTransitionHandler handler, out FsmState[] targets)
        {
            Transition transition;
            if (_transitions.TryGetValue(id, out transition))
            {
                handler = transition.Handler;
                targets = transition.Targets;
                return true;
            }
            // On a miss, both out values are null and the machine falls back to DefaultTransition.
            handler = null;
            targets = null;
            return false;
        }

        public override string ToString()
        {
            return Name;
        }

        private sealed class Transition
        {
            public readonly StateTransitionHandler Handler;
            public readonly FsmState[] Targets;

            public Transition(StateTransitionHandler handler, FsmState[] targets)
            {
                Handler = handler;
                Targets = targets;
            }
        }
    }
}
