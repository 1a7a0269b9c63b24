/*
 * Creates the track player, which plays every supported source through one shared SleeperPlayer,
 * and the signature decipher. GetPlayers maps each source key to that player. InitializeContext
 * refuses a null or empty map and wraps it in a TrackPlayer with the given content load
 * controller. Dispose releases the shared player before the TrackPlayer.
 */
using VALMEBEX.Player.AudioExtractor.SignatureDeciphers;
using VALMEBEX.Player.Logic.Playback;
using VALMEBEX.Player.Logic.Playback.Base;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.Playback;
using System;
using System.Collections.Generic;

namespace VALMEBEX.Player.UI.Contexts.Default
{
    internal class DefaultPlaybackContext : IPlaybackContext, IDisposable
    {
        private const int ActiveContentSearchersMax = 1;

        private SleeperPlayer _player;

        public DefaultPlaybackContext(IContentLoadController contentLoadController)
        {
            InitializeContext(contentLoadController);
        }

        public ITrackPlayer Player { get; private set; }
        
        public ITimestampDependedSignatureDecipher TimestampDependedSignatureDecipher { get; private set; }

        private void InitializeContext(IContentLoadController contentLoadController)
        {
            var players = GetPlayers();

            if (players == null || players.Count == 0)
            {
                throw new ContextInitializationException("DefaultPlaybackContext", "Players not found");
            }

            Player = new TrackPlayer(players, contentLoadController);
            TimestampDependedSignatureDecipher = new UltimateDecipher();
        }

        /// <summary>
        /// Keys are objects, and all three point to the same instance. That instance is kept in
        /// _player so Dispose can release it once.
        /// </summary>
        private Dictionary<object, IContentPlayer> GetPlayers()
        {
            var players = new Dictionary<object, IContentPlayer>();

            _player = new SleeperPlayer();
            players.Add("vk.com", _player);
            players.Add("youtube.com", _player);
            players.Add("HistoryStorageProvider", _player);

            return players;
        }

        public void Dispose()
        {
            if (_player != null)
            {
                _player.Dispose();
                // Clearing the field makes a second Dispose skip the shared player.
                _player = null;
            }

            // Player is typed as the interface, so only a TrackPlayer instance is disposed here.
            var trackPlayer = Player as TrackPlayer;
            if (trackPlayer != null)
            {
                trackPlayer.Dispose();
            }

            GC.SuppressFinalize(this);
        }
    }
}
