/*
 * Exposes the track player and the signature decipher, and is disposable so its owner can release
 * playback resources.
 */
using VALMEBEX.Player.AudioExtractor.SignatureDeciphers;
using VALMEBEX.Player.Logic.Playback.Base;
using System;

namespace VALMEBEX.Player.UI.Contexts
{
    public interface IPlaybackContext : IDisposable
    {
        ITrackPlayer Player { get; }

        ITimestampDependedSignatureDecipher TimestampDependedSignatureDecipher { get; }
    }
}
