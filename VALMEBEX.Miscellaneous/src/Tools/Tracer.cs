/*
 * Builds trace lines for debug builds. Each level method assembles a prefix of optional fields
 * chosen at construction, then adds a one-letter level tag and the message, all joined by the
 * separator. The constructor turns its flags into a date-time format and two summary flags so
 * PrepareDebugInfo can skip work, and a stack frame is read only when a file, method or line field
 * is wanted. With the defaults a line looks like "Program.cs|Main|42|7|message"; with logLevel set
 * it looks like "Program.cs|Main|42|7|E|message".
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;


namespace VALMEBEX.Miscellaneous.Tools
{
    public class Tracer
    {
        #region Constants
        /// <summary>
        /// One-letter tags placed before the message when logLevel is enabled, one per group of
        /// severity methods.
        /// </summary>
        private const string FatalMessage = @"F";
        private const string ErrorMessage = @"E";
        private const string WarnMessage = @"W";
        private const string InfoMessage = @"I";
        private const string DebugMessage = @"D";
        private const string TraceMessage = @"T";
        #endregion

        #region Variables
        /// <summary>
        /// When set, the level tag and a separator come before the message.
        /// </summary>
        private readonly bool   _logLevel;

        /// <summary>
        /// _date and _time together decide _dateTimeFormat, and _utc picks UtcNow over local Now.
        /// </summary>
        private readonly bool   _date;
        private readonly bool   _time;
        private readonly bool   _utc;

        /// <summary>
        /// With _fileDirectory set, _fileName switches between the full path and the directory
        /// only. Without _fileDirectory, _fileName gives just the file name.
        /// </summary>
        private readonly bool   _fileDirectory;
        private readonly bool   _fileName;

        /// <summary>
        /// Same scheme as the file fields: namespace plus class gives the full type name, namespace
        /// alone gives the namespace, and class alone gives the short type name.
        /// </summary>
        private readonly bool   _namespaceName;
        private readonly bool   _className;
        private readonly bool   _methodName;

        private readonly bool   _lineNumber;

        private readonly bool   _threadId;

        /// <summary>
        /// Written after every prefix field and after the level tag, but not after the message.
        /// </summary>
        private readonly char   _separator;

        /// <summary>
        /// Null when neither date nor time is wanted, which makes PrepareDebugInfo skip the
        /// timestamp.
        /// </summary>
        private readonly string _dateTimeFormat;

        /// <summary>
        /// Cached so each call tests one flag instead of three before calling GetMethod.
        /// </summary>
        private readonly bool   _methodBaseComponent;
        /// <summary>
        /// A StackFrame is created only when at least one of the fields it supplies is enabled.
        /// </summary>
        private readonly bool   _shouldAllocateStackFrame;

        #endregion

        #region Constructor
        /// <summary>
        /// The defaults give file name, method name, line number and thread id, joined by '|'.
        /// </summary>
        public Tracer(
            bool logLevel = false,

            bool date = false,
            bool time = false,
            bool utc = false,

            bool fileDirectory = false,
            bool fileName = true,

            bool namespaceName = false,
            bool className = false,
            bool methodName = true,

            bool lineNumber = true,

            bool threadId = true,

            char separator = '|'
            )
        {
            _logLevel = logLevel;

            _date = date;
            _time = time;
            _utc = utc;

            _fileDirectory = fileDirectory;
            _fileName = fileName;

            _namespaceName = namespaceName;
            _className = className;
            _methodName = methodName;


            _lineNumber = lineNumber;

            _threadId = threadId;

            _separator = separator;

            // The time part always includes milliseconds. The timestamp is formatted with the
            // invariant culture, so the pattern's '/' and ':' always come out as those characters.
            if (_date)
                _dateTimeFormat = _time ? @"yyyy/MM/dd HH:mm:ss.fff" : @"yyyy/MM/dd";
            else
                _dateTimeFormat = _time ? @"HH:mm:ss.fff" : null;



            _methodBaseComponent = _namespaceName || _className || _methodName;

            _shouldAllocateStackFrame =
                _fileDirectory ||
                _fileName ||
                _methodBaseComponent ||
                _lineNumber;
        }
        #endregion

        #region public 
        /// <summary>
        /// Calls to a method marked Conditional("DEBUG") are removed wherever the calling code is
        /// built without the DEBUG symbol, and so is the evaluation of their arguments.
        /// </summary>
        [Conditional("DEBUG")]
        public void Fatal(String message)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            // The tag is appended after all prefix fields, so the one-letter level code sits right
            // before the message.
            if (_logLevel)
            {
                traceBuilder.Append(FatalMessage);
                traceBuilder.Append(_separator);
            }
            // The message is appended as is, so braces in it are not treated as placeholders,
            // unlike in the format overloads.
            traceBuilder.Append(message);
        }

        /// <summary>
        /// Format overloads pass the format and args to StringBuilder.AppendFormat, so a
        /// placeholder index with no matching argument throws FormatException inside the call.
        /// </summary>
        [Conditional("DEBUG")]
        public void Fatal(String format, params Object[] args)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(FatalMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.AppendFormat(format, args);
        }

        /// <summary>
        /// The given provider formats values in the message, while the timestamp still uses the
        /// invariant culture.
        /// </summary>
        [Conditional("DEBUG")]
        public void Fatal(IFormatProvider formatProvider, String format, params Object[] args)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(FatalMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.AppendFormat(formatProvider, format, args);
        }

        /// <summary>
        /// Error, Warn, Info, Debug and Trace repeat Fatal's three overloads and differ only in the
        /// tag constant they append.
        /// </summary>
        [Conditional("DEBUG")]
        public void Error(String message)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(ErrorMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.Append(message);
        }

        [Conditional("DEBUG")]
        public void Error(String format, params Object[] args)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(ErrorMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.AppendFormat(format, args);
        }

        [Conditional("DEBUG")]
        public void Error(IFormatProvider formatProvider, String format, params Object[] args)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(ErrorMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.AppendFormat(formatProvider, format, args);
        }

        [Conditional("DEBUG")]
        public void Warn(String message)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(WarnMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.Append(message);
        }

        [Conditional("DEBUG")]
        public void Warn(String format, params Object[] args)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(WarnMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.AppendFormat(format, args);
        }

        [Conditional("DEBUG")]
        public void Warn(IFormatProvider formatProvider, String format, params Object[] args)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(WarnMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.AppendFormat(formatProvider, format, args);
        }

        [Conditional("DEBUG")]
        public void Info(String message)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(InfoMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.Append(message);
        }

        [Conditional("DEBUG")]
        public void Info(String format, params Object[] args)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(InfoMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.AppendFormat(format, args);
        }

        [Conditional("DEBUG")]
        public void Info(IFormatProvider formatProvider, String format, params Object[] args)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(InfoMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.AppendFormat(formatProvider, format, args);
        }

        [Conditional("DEBUG")]
        public void Debug(String message)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(DebugMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.Append(message);
        }

        [Conditional("DEBUG")]
        public void Debug(String format, params Object[] args)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(DebugMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.AppendFormat(format, args);
        }

        [Conditional("DEBUG")]
        public void Debug(IFormatProvider formatProvider, String format, params Object[] args)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(DebugMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.AppendFormat(formatProvider, format, args);
        }

        /// <summary>
        /// Inside this class the name Trace refers to this method group, not to
        /// System.Diagnostics.Trace.
        /// </summary>
        [Conditional("DEBUG")]
        public void Trace(String message)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(TraceMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.Append(message);
        }

        [Conditional("DEBUG")]
        public void Trace(String format, params Object[] args)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(TraceMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.AppendFormat(format, args);
        }

        [Conditional("DEBUG")]
        public void Trace(IFormatProvider formatProvider, String format, params Object[] args)
        {
            StringBuilder traceBuilder = PrepareDebugInfo();
            if (_logLevel)
            {
                traceBuilder.Append(TraceMessage);
                traceBuilder.Append(_separator);
            }
            traceBuilder.AppendFormat(formatProvider, format, args);
        }
        #endregion

        #region Private
        /// <summary>
        /// Returns a new builder holding the enabled fields, each followed by the separator, in
        /// this order: timestamp, file, type, method, line, thread id.
        /// </summary>
        private StringBuilder PrepareDebugInfo()
        {
            StringBuilder traceBuilder = new StringBuilder();

            // The timestamp comes first and is taken while the prefix is built, before the message
            // is formatted.
            if (_dateTimeFormat != null)
            {
                traceBuilder.Append(_utc
                                        ? DateTime.UtcNow.ToString(_dateTimeFormat, CultureInfo.InvariantCulture)
                                        : DateTime.Now.ToString(_dateTimeFormat, CultureInfo.InvariantCulture));
                traceBuilder.Append(_separator);
            }

            // Every field from file through line number comes from this single frame, read once
            // per call.
            if (_shouldAllocateStackFrame)
            {
                // Skipping 2 frames passes over this method and the public level method, reaching
                // the code that called the tracer. Calling PrepareDebugInfo from any other depth
                // would report the wrong location. Passing true requests file and line
                // information.
                StackFrame frame = new StackFrame(2, true);

                if (_fileDirectory)
                {
                    traceBuilder.Append(_fileName
                                            ? frame.GetFileName()
                                            : Path.GetDirectoryName(frame.GetFileName()));
                    traceBuilder.Append(_separator);
                }
                else if (_fileName)
                {
                    traceBuilder.Append(Path.GetFileName(frame.GetFileName()));
                    traceBuilder.Append(_separator);
                }

                if (_methodBaseComponent)
                {
                    MethodBase method = frame.GetMethod();

                    if (_namespaceName)
                    {
                        // For a method of type N.C, FullName gives "N.C" and Namespace gives "N".
                        traceBuilder.Append(_className ? method.ReflectedType.FullName : method.ReflectedType.Namespace);
                        traceBuilder.Append(_separator);
                    }
                    else if (_className)
                    {
                        traceBuilder.Append(method.ReflectedType.Name);
                        traceBuilder.Append(_separator);
                    }
                    
                    // The method name is appended independently of the type fields, so with the
                    // defaults only the bare method name appears.
                    if (_methodName)
                    {
                        traceBuilder.Append(method.Name);
                        traceBuilder.Append(_separator);
                    }
                }

                if (_lineNumber)
                {
                    // GetFileLineNumber returns 0 when line information cannot be obtained.
                    traceBuilder.Append(frame.GetFileLineNumber());
                    traceBuilder.Append(_separator);
                }
            }

            if (_threadId)
            {
                // The thread id tells apart interleaved lines that come from different threads.
                traceBuilder.Append(Thread.CurrentThread.ManagedThreadId);
                traceBuilder.Append(_separator);
            }
            // The trailing separator lets the tag or message be appended directly.
            return traceBuilder;
        }

        #endregion
    }


}
