using System;
using System.Linq;
using System.Text;
using System.IO;

namespace VALMEBEX.Player.Logic.Search
{
    /// <summary>
    /// XmlFixerStreamReader, when standard XmlReader failed to read YouTube response.
    /// Possible errors thrown by .Net.Framework 4.0:
    ///     XML does not contain the root element
    ///     Premature end of the file.
    ///     Invalid end tag.
    ///     '?' is an unexpected token.
    ///     There are multiple root elements.
    /// 
    /// The current implementation works good for all this cases, but another fixes may be needed.
    /// Extra fixes are:
    ///     Required root element
    ///     Required letter as first element of a tag name instead of digit 
    ///     Required all names in lower case
    ///     All spaces instead of other invalid control characters except '\n'
    ///     A-la SAX reader, when we read sequential elements we should drop parents
    /// 
    /// To handle some another error add a line of source code into the corresponding place in FixLetter method (see code comments there)         
    /// </summary>
    class XmlFixerStreamReader : StreamReader
    {
        /// <summary>
        /// Inner state variable that shows where we are at the current moment.
        /// The states switch with this rule:
        /// 
        ///               -------------------------
        ///              \|/                      |
        /// SkipTag    <--*-->   SkipString        | 
        ///              \|/       /|\            |
        ///    -----------*---------  ---          |
        ///   |           |            |          |
        ///  \|/         \|/          \|/         |
        /// Idle  --> FixNameFirst --> FixName  -----
        /// 
        /// 
        /// Warning: FixLetter() assumes all inner states can have any character as an input!
        /// For example! String state has no ">" transition to Idle. But "dasdaaa>"!
        /// </summary>
        enum State
        {
            Idle,           // Somewhere between tags, for ex.: "</t>_" or ">______"
            FixNameFirst,   // First character of a tag name just after "<"
            FixName,        // A character inside of a tag name, anywhere except first one.
            SkipString,     // String value of some attribute inside a tag.
            SkipTag         // A tag, we are sure that it should be omitted. 
        }

        /// <summary>
        /// Fix Modes can be combined: e.g  FixMode.ReplaceFirstDigitsByLetters | FixMode.ToLowerCase
        /// </summary>
        [Flags]
        public enum FixMode
        {
            None = 0,

            ReplaceFirstDigitsByLetters = 1,
            ToLowerCase = 2
        }


        State _state;       // inner state of the tag fixer finite state machine

        // OpenTagCounter is set to -1 when we do deal with some unusual structure - omit it all. For ex.: <adSense></adSense>.
        int _openTagCounter;    // it is set to 0 if we are not inside some tag of the root element

        public FixMode fixMode = FixMode.ReplaceFirstDigitsByLetters | FixMode.ToLowerCase;

        public XmlFixerStreamReader(Stream stream) : base(stream) {}
        [System.Security.SecuritySafeCritical]
        public XmlFixerStreamReader(string path) : base(path) {}
        public XmlFixerStreamReader(Stream stream, bool detectEncodingFromByteOrderMarks) : base(stream, detectEncodingFromByteOrderMarks) {}
        public XmlFixerStreamReader(Stream stream, Encoding encoding) : base(stream, encoding) {}
        [System.Security.SecuritySafeCritical]
        public XmlFixerStreamReader(string path, bool detectEncodingFromByteOrderMarks) : base(path, detectEncodingFromByteOrderMarks) {}
        [System.Security.SecuritySafeCritical]
        public XmlFixerStreamReader(string path, Encoding encoding) : base(path, encoding) {}
        public XmlFixerStreamReader(Stream stream, Encoding encoding, bool detectEncodingFromByteOrderMarks) : base(stream, encoding, detectEncodingFromByteOrderMarks) {}
        [System.Security.SecuritySafeCritical]
        public XmlFixerStreamReader(string path, Encoding encoding, bool detectEncodingFromByteOrderMarks) : base(path, encoding, detectEncodingFromByteOrderMarks) {}
        public XmlFixerStreamReader(Stream stream, Encoding encoding, bool detectEncodingFromByteOrderMarks, int bufferSize) : base(stream, encoding, detectEncodingFromByteOrderMarks, bufferSize) {}
        [System.Security.SecuritySafeCritical]
        public XmlFixerStreamReader(string path, Encoding encoding, bool detectEncodingFromByteOrderMarks, int bufferSize) : base(path, encoding, detectEncodingFromByteOrderMarks, bufferSize) {}

        protected override void Dispose(bool disposing)
        {
            ResetFixer();
            base.Dispose(disposing);
        }

        [System.Security.SecuritySafeCritical]
        public override int Peek()
        {
            int res = base.Peek();
            if (res >= 0) FixLetter(ref res, false);
            return res;
        }

        [System.Security.SecuritySafeCritical]
        public override int Read()
        {
            int res = base.Read();
            if (res >= 0) FixLetter(ref res, true);
            return res;
        }

        [System.Security.SecuritySafeCritical]
        public override int Read(char[] buffer, int index, int count)
        {
            int readCount = base.Read(buffer, index, count);
            for (int i = 0; i < readCount; ++i)
                FixLetter(ref buffer[index + i], true);
            return readCount;
        }

        [System.Security.SecuritySafeCritical]
        public override string ReadLine()
        {
            string line = base.ReadLine();
            if (line == null)
                return null;
            char[] chars = line.ToCharArray();
            for (int i = 0; i < chars.Length; ++i)
                FixLetter(ref chars[i], true);
            return new string(chars);
        }

        [System.Security.SecuritySafeCritical]
        public override string ReadToEnd()
        {
            char[] chars = base.ReadToEnd().ToCharArray();
            for (int i = 0; i < chars.Length; ++i)
                FixLetter(ref chars[i], true);
            return new string(chars);
        }

        public void ResetFixer()
        {
            _state = State.Idle;
            _openTagCounter = 0;
            _thereIsPeeked = false;
            _peekedChar = '\0';
        }

        private bool _thereIsPeeked;
        private char _peekedChar;
        /// <summary>
        /// Our changes to the letters from stream. Works in character-by-character pipelining fashion.
        /// </summary>
        /// <param name="ch">Letter to process.</param>
        /// <param name="consume">Is this letter been consumed or Peeked.</param>
        private void FixLetter(ref char ch, bool consume)
        {
            if (_openTagCounter < 0)
                return;

            if (_thereIsPeeked)
            {
                ch = _peekedChar;
                if (consume) _thereIsPeeked = false;
                return;
            }

            // replace invalid control characters by spaces
            if (ch < ' ' && ch != '\n')
                ch = ' ';

            if (ch == '<')
            {
                _openTagCounter++;
                if (_openTagCounter > 1)
                {
                    _openTagCounter = -1;
                    return;
                }
            }
            else if (ch == '>')
            {
                _openTagCounter--;
                if (_openTagCounter < 0)
                {
                    _openTagCounter = -1;
                    return;
                }
                _state = State.Idle;
            }
            else
            {   // Not entrance to the tag nor exit from the tag
                if (_openTagCounter == 1)
                {   //Absolute value of _openTagCounter as opening/closing brackets counter
                    switch (_state)
                    {
                        case State.Idle:
                            if (char.IsWhiteSpace(ch) || ch == '/' || ch == '=')
                                break;
                            if (ch == '"')
                                _state = State.SkipString;
                            else
                            {
                                _state = State.FixNameFirst;
                                FixFirstNameLetter(ref ch);
                            }
                            break;

                        case State.FixNameFirst:
                            FixFirstNameLetter(ref ch);
                            break;

                        case State.FixName:
                            if ((fixMode & FixMode.ToLowerCase) == FixMode.ToLowerCase
                                && char.IsUpper(ch))
                                    ch = char.ToLower(ch);
                            else if (char.IsWhiteSpace(ch) || ch == '=')
                                _state = State.Idle;
                            else if (ch == '/')
                                _state = State.SkipTag;
                            else if (IsValidTagNameLetter(ch))
                                break;
                            else _state = State.SkipTag;
                            break;

                        case State.SkipString:
                            if (ch == '"')
                                _state = State.Idle;
                            break;
                        case State.SkipTag:
                            break;
                        default:
                            throw new InvalidOperationException();
                    }
                } // rule for "open tag counter == 2" does not exist by definition 
            }

            if (consume)
                _thereIsPeeked = false;
            else
            {
                _thereIsPeeked = true;
                _peekedChar = ch;
            }   
        }

        private void FixFirstNameLetter(ref char ch)
        {
            _state = State.FixName;
            if ((fixMode & FixMode.ReplaceFirstDigitsByLetters) == FixMode.ReplaceFirstDigitsByLetters
                && char.IsDigit(ch))
                    ch = (char)(ch + 'a' - '0');
            else if ((fixMode & FixMode.ToLowerCase) == FixMode.ToLowerCase
                     && char.IsUpper(ch)) 
                        ch = char.ToLower(ch);
            else if (!IsValidFirstTagNameLetter(ch)) 
                        _state = State.SkipTag;
        }

        private void FixLetter(ref int ch, bool consume)
        {
            char localCh = (char)ch;
            FixLetter(ref localCh, consume);
            ch = localCh;
        }

        private bool IsValidFirstTagNameLetter(char ch)
        {
            return char.IsLetter(ch) || ch == '_' || ch == ':';
        }

        private bool IsValidTagNameLetter(char ch)
        {
            return IsValidFirstTagNameLetter(ch) || char.IsDigit(ch) || ch == '-' || ch == '.';
        }
    }
}
