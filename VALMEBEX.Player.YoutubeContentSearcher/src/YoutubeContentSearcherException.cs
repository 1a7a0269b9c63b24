using System;
using System.Runtime.Serialization;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
    /// <summary>
    /// Represents errors that occur in the YouTube content searcher.
    /// </summary>
    [Serializable]
    public class YoutubeContentSearcherException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="YoutubeContentSearcherException"/> class.
        /// </summary>
        public YoutubeContentSearcherException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="YoutubeContentSearcherException"/> class
        /// with a specified error message.
        /// </summary>
        /// <param name="message">
        /// The message that describes the error.
        /// </param>
        public YoutubeContentSearcherException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="YoutubeContentSearcherException"/> class
        /// with a specified error message and a reference to the inner exception that is the
        /// cause of this exception.
        /// </summary>
        /// <param name="message">
        /// The error message that explains the reason for the exception.
        /// </param>
        /// <param name="inner">
        /// The exception that is the cause of the current exception. If the innerException parameter
        /// is not a null reference, the current exception is raised in a catch block that handles the inner exception.
        /// </param>
        public YoutubeContentSearcherException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="YoutubeContentSearcherException"/> class
        /// with serialized data.
        /// </summary>
        /// <param name="info">
        /// The <see cref="SerializationInfo"/> that holds the serialized object data about the exception thrown.
        /// </param>
        /// <param name="context">
        /// The <see cref="StreamingContext"/> that contains contextual information about the source or destination.
        /// </param>
        protected YoutubeContentSearcherException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
