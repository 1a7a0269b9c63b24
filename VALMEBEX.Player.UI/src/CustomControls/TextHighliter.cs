/*
 * Inline text element that splits SourceText into runs and gives HighlightStyle to the runs that
 * match any of WordsToHighlight. Property changes drive it: new words rebuild a regular
 * expression, new text or new words rebuild the inlines, and a new style is applied only to the
 * highlighted runs kept from the last rebuild.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;

namespace VALMEBEX.Player.UI.CustomControls
{
    internal class TextHighliter : Span
    {
        public static readonly DependencyProperty SourceTextProperty =
            DependencyProperty.Register("SourceText", typeof(string), typeof(TextHighliter),
                new UIPropertyMetadata(""));

        public string SourceText
        {
            get
            {
                return (string)GetValue(SourceTextProperty);
            }
            set
            {
                SetValue(SourceTextProperty, value);
            }
        }
        
        public static readonly DependencyProperty WordsToHighlightProperty =
            DependencyProperty.Register("WordsToHighlight", typeof(IEnumerable<string>), typeof(TextHighliter),
                new UIPropertyMetadata(null));

        public IEnumerable<string> WordsToHighlight
        {
            get
            {
                return (IEnumerable<string>)GetValue(WordsToHighlightProperty);
            }
            set
            {
                SetValue(WordsToHighlightProperty, value);
            }
        }

        public static readonly DependencyProperty HighlightStyleProperty =
            DependencyProperty.Register("HighlightStyle", typeof(Style), typeof(TextHighliter),
                new UIPropertyMetadata(null));

        public Style HighlightStyle
        {
            get
            {
                return (Style)GetValue(HighlightStyleProperty);
            }
            set
            {
                SetValue(HighlightStyleProperty, value);
            }
        }

        /// <summary>
        /// Alternation built by UpdateSearchPattern; null means the whole text is shown as one
        /// plain run.
        /// </summary>
        private string searchPattern;
        /// <summary>
        /// Highlighted runs from the last rebuild, kept so that a style change can restyle them
        /// without rebuilding the content.
        /// </summary>
        private List<Run> _highlitedRuns;

        public TextHighliter()
        {
            _highlitedRuns = new List<Run>();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == SourceTextProperty)
            {
                RebuildContent();
                return;
            }

            // The pattern is rebuilt before the content because RebuildContent reads it. Only
            // assigning a new sequence reaches this branch; edits inside the same collection
            // instance trigger no rebuild.
            if (e.Property == WordsToHighlightProperty)
            {
                UpdateSearchPattern();
                RebuildContent();
                return;
            }

            if (e.Property == HighlightStyleProperty)
            {
                foreach (var run in _highlitedRuns)
                {
                    run.Style = HighlightStyle;                                        
                }
            }
        }

        private void RebuildContent()
        {
            // When called from another thread, the rebuild is queued on the element's dispatcher
            // and runs later, asynchronously.
            if(!CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(RebuildContent));
                return;
            }

            _highlitedRuns.Clear();
            Inlines.Clear();

            if (string.IsNullOrEmpty(SourceText))
            {
                return;
            }

            if (searchPattern != null)
            {
                string sourceText = SourceText;

                    // Matches are case-insensitive, ordered and non-overlapping, so start only
                    // moves forward. For the text "Hello World" and the word "wor", the pattern
                    // \bwor matches "Wor" at index 6 with length 3, giving the runs "Hello ", a
                    // highlighted "Wor" and "ld".
                    MatchCollection matches = Regex.Matches(
                    sourceText, searchPattern, RegexOptions.IgnoreCase);

                int start = 0;

                for (int index = 0; index < matches.Count; index++)
                {
                    if (start != matches[index].Index)
                    {
                        Inlines.Add(new Run(
                            sourceText.Substring(start, matches[index].Index - start)));
                    }

                    var word = new Run(
                        sourceText.Substring(matches[index].Index, matches[index].Length));
                    
                    start = matches[index].Index + matches[index].Length;
                    word.Style = HighlightStyle;

                    Inlines.Add(word);
                    _highlitedRuns.Add(word);
                }

                // Adds whatever text remains after the last match.
                if (start != sourceText.Length)
                {
                    Inlines.Add(new Run(
                        sourceText.Substring(start, sourceText.Length - start)));
                }
            }
            else
            {
                Inlines.Add(new Run(SourceText));
            }
        }

        private void UpdateSearchPattern()
        {
            if (WordsToHighlight == null)
            {
                searchPattern = null;
                return;
            }

            bool first = true;
            StringBuilder patten = new StringBuilder();

            foreach (string word in WordsToHighlight)
            {
                if (!first)
                {
                    patten.Append("|");
                }
                else
                {
                    first = false;
                }
                // Each word is escaped so that characters such as dots match literally, and the
                // leading \b anchors it only at the start of a word; for the words "a" and "b.c"
                // the pattern is \ba|\bb\.c.
                patten.Append("\\b");
                patten.Append(Regex.Escape(word));
            }

            // No words, as after a cleared search, give no pattern, so the text stays one plain run.
            searchPattern = first ? null : patten.ToString();
        }
    }
}
