using System;


namespace VALMEBEX.Miscellaneous.Tools
{
    // based on a Singleton design pattern
    public sealed class Mediator<T>
    {
        #region Constructor
        // Singelton with a simple CLR Based stretegy
        private static readonly Mediator<T> _instance = new Mediator<T>();

        static Mediator()
        {
        }

        private Mediator() { }
        #endregion

        /// <summary>
        /// Returns only instance of this class
        /// </summary>
        public static Mediator<T> Instance
        {
            get { return _instance; }
        }

        MultiDictionary<T, Action<object>> _linksList = new MultiDictionary<T, Action<object>>();

        /// <summary>
        /// Registers the colleague to take messages.
        /// </summary>
        /// <param name="callback"> pseudoname of the callback function.</param>
        /// <param name="message">Message.</param>
        public void Register(Action<object> callback, T message)
        {
            _linksList.Add(message, callback);
        }
        /// <summary>
        /// Notifies the colleagues.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="args">Args.</param>
        public void NotifyColleagues(T message, object args)
        {
            if (_linksList.ContainsKey(message))
            {
                foreach (Action<object> callback in _linksList[message])
                { 
                    // calling the callback function of the colleagues
                    callback(args);
                }
            }
        }
    }
}
