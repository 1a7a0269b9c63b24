/*
 * Delivers TranslationManager.LanguageChanged to listeners through weak references, so a
 * subscribed element can be collected while the translation manager lives on. AddListener and
 * RemoveListener go through the manager instance for the current thread. WPF calls StartListening
 * when a source gets its first listener and StopListening when its last one goes, and
 * OnLanguageChanged forwards each raise to every live listener through DeliverEvent.
 */
using System;
using System.Windows;

namespace VALMEBEX.Player.UI.LanguageManager
{
    /// <summary>
    /// A weak event manager for the <see cref="TranslationManager.LanguageChanged"/> event.
    /// </summary>
    public class LanguageChangedEventManager : WeakEventManager
    {
        public static void AddListener(TranslationManager source, IWeakEventListener listener)
        {
            CurrentManager.ProtectedAddListener(source, listener);
        }

        public static void RemoveListener(TranslationManager source, IWeakEventListener listener)
        {
            CurrentManager.ProtectedRemoveListener(source, listener);
        }

        void OnLanguageChanged(object sender, EventArgs e)
        {
            DeliverEvent(sender, e);
        }

        protected override void StartListening(object source)
        {
            ((TranslationManager)source).LanguageChanged += OnLanguageChanged;
        }

        protected override void StopListening(object source)
        {
            ((TranslationManager)source).LanguageChanged -= OnLanguageChanged;
        }

        // Get the event manager for the current thread
        private static LanguageChangedEventManager CurrentManager
        {
            get
            {
                Type managerType = typeof(LanguageChangedEventManager);
                // GetCurrentManager returns null until a manager of this type has been registered
                // with SetCurrentManager.
                var manager = (LanguageChangedEventManager)GetCurrentManager(managerType);

                // at first use, create and register a new manager
                if(manager == null)
                {
                    manager = new LanguageChangedEventManager();
                    SetCurrentManager(managerType, manager);
                }

                return manager;
            }
        }
    }
}
