/*
 * Stand-in for the GoCartMonad library's Maybe<T>: a value that may be absent (null), with Do
 * running one action for a present value and another for an absent one.
 */
using System;

namespace GoCartMonad
{
    public struct Maybe<T>
    {
        private readonly T _value;

        public Maybe(T value)
        {
            _value = value;
        }

        public void Do(Action<T> some, Action none)
        {
            if (_value != null)
            {
                some(_value);
            }
            else
            {
                none();
            }
        }
    }
}
