/*
 * Generic transition types: a rule checks a command against a context, and a result pairs the next
 * state with a validity flag.
 */
namespace PRIROLOR.Platform.Communication.WebXi
{
    public struct TransitionResult<TState>
    {
        public TState NewState;
        public bool IsValid;

        public TransitionResult(TState newState, bool isValid)
        {
            NewState = newState;
            IsValid = isValid;
        }
    }

    public interface ITransitionRule<TContext, TCommand>
    {
        bool IsTransitionValid(TContext context, TCommand command);
    }
}
