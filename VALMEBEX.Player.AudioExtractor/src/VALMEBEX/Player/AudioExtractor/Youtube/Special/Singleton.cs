using System;

namespace VALMEBEX.Player.AudioExtractor.Youtube.Special
{
    public static class Singleton<T> where T : new()
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T());

        public static T Instance => _instance.Value;
    }
}
