/*
 * Exception for failed time-offset operations that carries a DeltaClockState. The constructor that
 * takes a state uses the state's name as the message, and the parameterless one records Succeeded.
 */
namespace VALMEBEX.Clock
{
    #region using

    using System;
    using System.Runtime.Serialization;

    #endregion

    [Serializable]
    public class DeltaClockException : ApplicationException
    {
        public readonly DeltaClockState State;

        public DeltaClockException(DeltaClockState state) : base(state.ToString())
        {
            State = state;
        }

        public DeltaClockException()
            : base(DeltaClockState.Succeeded.ToString())
        {
            State = DeltaClockState.Succeeded;
        }

        /// <summary>
        /// Message-only constructors leave State at its enum default. State is readonly, so a
        /// constructor is the only place it can be set.
        /// </summary>
        public DeltaClockException(string message) : base(message)
        {
        }

        public DeltaClockException(string message, Exception inner) : base(message, inner)
        {
        }

        protected DeltaClockException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
