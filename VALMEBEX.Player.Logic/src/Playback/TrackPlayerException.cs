/*
 * Carries a playback failure reason as an ErrorKind together with a fixed message built from that
 * reason. Both constructors store the kind in Error and pass FormatMessage's text to the base
 * Exception, so the kind and the message start out matching. When an inner exception is given, its
 * text is appended after the reason.
 */
using System;

namespace VALMEBEX.Player.Logic.Playback
{
    public class TrackPlayerException : Exception
    {
        #region Error Messages

        private const string MessageCommonError = "Common error";
        private const string MessageContentUnavailable = "Content unavailable";
        private const string MessagePlayerInitializationFailed = "Player intialization failed";
        private const string MessagePlaybackError = "Playback failed";

        #endregion

        public TrackPlayerException(ErrorKind error) : base(FormatMessage(error))
        {
            Error = error;
        }

        public TrackPlayerException(ErrorKind error, Exception innerException) : base(FormatMessage(error, innerException), innerException)
        {
            Error = error;
        }

        /// <summary>
        /// The setter is public, so Error can be changed after construction while Message keeps the
        /// text built for the original kind.
        /// </summary>
        public ErrorKind Error { get; set; }

        #region Helpers

        private static string FormatMessage(ErrorKind error, Exception innerException = null)
        {
            string message;
            switch (error)
            {
                case ErrorKind.CommonError: message = MessageCommonError; break;
                case ErrorKind.ContentUnavailable: message = MessageContentUnavailable; break;
                case ErrorKind.PlayerInitializationFailed: message = MessagePlayerInitializationFailed; break;
                case ErrorKind.PlaybackError: message = MessagePlaybackError; break;
                // A value outside the four named kinds, such as (ErrorKind)7, gives an empty
                // message, so with an inner exception the text starts with " because:".
                default: message = String.Empty; break;
            }

            if (innerException != null)
            {
                // The inner exception is formatted through its ToString, so the message carries
                // its type, message and stack trace, with no space after the colon.
                message = String.Format("{0} because:{1}", message, innerException);
            }
            return message;
        }

        #endregion


        public enum ErrorKind
        {
            CommonError,
            ContentUnavailable,
            PlayerInitializationFailed,
            PlaybackError
        }
    }
}
