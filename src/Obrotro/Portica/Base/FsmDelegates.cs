namespace Obrotro.Portica.Base
{
    /// <summary>Handles an event in a state; sets the result that picks the target state.</summary>
    public delegate void StateTransitionHandler(FsmEvent evt, FsmTransitionResult transitionResult);

    /// <summary>Runs when a state is entered, after the transition handler.</summary>
    public delegate void StateEntryHandler(FsmEvent evt, FsmState previousState);

    /// <summary>Runs when a state is left, before the next state's entry handler.</summary>
    public delegate void StateLeaveHandler(FsmEvent evt, FsmState nextState);

    /// <summary>Runs after the entry handler of any state.</summary>
    public delegate void AnyStateEntryHandler(FsmEvent evt, FsmState currentState, FsmState previousState);
}
