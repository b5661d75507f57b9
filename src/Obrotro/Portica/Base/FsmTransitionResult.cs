namespace Obrotro.Portica.Base
{
    /// <summary>
    /// What a transition handler decided: success goes to the first target, error state (1) to the second,
    /// error state 2 to the third; a plain failure (or no decision) stays in the current state.
    /// </summary>
    public sealed class FsmTransitionResult
    {
        // -1: stay; otherwise the index of the target.
        private int _targetIndex = -1;
        private bool _isSuccess;

        public bool IsSuccess
        {
            get { return _isSuccess; }
        }

        internal int TargetIndex
        {
            get { return _targetIndex; }
        }

        public void SetSuccess()
        {
            Set(true, 0);
        }

        public void SetFailure()
        {
            Set(false, -1);
        }

        public void SetFailureGoingToErrorState()
        {
            Set(false, 1);
        }

        public void SetFailureGoingToErrorState1()
        {
            Set(false, 1);
        }

        public void SetFailureGoingToErrorState2()
        {
            Set(false, 2);
        }

        private void Set(bool success, int targetIndex)
        {
            _isSuccess = success;
            _targetIndex = targetIndex;
        }
    }
}
