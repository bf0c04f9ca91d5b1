/*
 * Reads a text file lazily and yields one record at a time, where a record is one or more physical
 * lines joined until the double quotes seen so far are balanced, so quoted fields may contain line
 * breaks. MultiLineRecordIterator works as a state machine: _state records both where MoveNext
 * resumes and which of the file stream and reader are open, and Dispose reads it to release
 * exactly those. GetEnumerator copies the path and cancellation token into the enumerator before
 * the first MoveNext opens the file. The file also declares dynamic call-site slots and an enum of
 * JSON token kinds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PstSplit.ViewModels
{
    public partial class SplittingViewModel : Core.ViewModelBase
    {
        private sealed partial class MultiLineRecordIterator : IEnumerable<string>, IEnumerable, IEnumerator<string>, IEnumerator, IDisposable
        {
            /// <summary>
            /// State 0 opens the file, 1 resumes after a mid-file record, 2 follows the final
            /// record, and any other value ends enumeration. The negative states mark open
            /// resources (-3 stream only, -4 stream and reader), so an exception or Dispose
            /// releases them.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                bool handled = false;
                try
                {
                    switch (_state)
                    {
                        case 0:
                            _state = -1;
                            // FileShare.ReadWrite lets other processes keep writing to the file
                            // while it is read; UTF-8 is used only when no byte order mark is
                            // found.
                            _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            _state = -3;
                            _reader = new StreamReader(_stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                            _state = -4;
                            _recordBuilder = new System.Text.StringBuilder();
                            _insideQuotes = false;
                            break;
                        case 1:
                            _state = -4;
                            // When resuming after a yielded record, the builder is cleared but
                            // _insideQuotes carries over, and it is false here because a record is
                            // yielded only once its quotes balance.
                            _recordBuilder.Clear();
                            break;
                        case 2:
                            _state = -4;
                            DisposeReader();
                            DisposeStream();
                            handled = true;
                            return false;
                        default:
                            handled = true;
                            return false;
                    }

                    while (!_reader.EndOfStream)
                    {
                        // Cancellation throws OperationCanceledException between lines, and the
                        // finally block then disposes the reader and stream.
                        token.ThrowIfCancellationRequested();
                        string line = _reader.ReadLine();
                        if (line == null)
                        {
                            continue;
                        }

                        // ReadLine strips line endings, so the lines of one record are rejoined
                        // with Environment.NewLine.
                        if (_recordBuilder.Length > 0)
                        {
                            _recordBuilder.AppendLine();
                        }

                        _recordBuilder.Append(line);
                        // A doubled quote counts as an escaped literal quote and is skipped as a
                        // pair; any other quote toggles the inside-quotes flag. Example: for
                        // x,"say ""hi""" the first quote opens, both pairs are skipped, and the
                        // last quote has no follower, so it closes and the line is a complete
                        // record.
                        for (int i = 0; i < line.Length; i++)
                        {
                            if (line[i] == '"')
                            {
                                if (i + 1 < line.Length && line[i + 1] == '"')
                                {
                                    i++;
                                }
                                else
                                {
                                    _insideQuotes = !_insideQuotes;
                                }
                            }
                        }

                        // Still inside a quoted field, so the next line belongs to the same
                        // record. For a,"b followed by c",d the yielded record is both lines
                        // joined by a newline.
                        if (_insideQuotes)
                        {
                            continue;
                        }

                        _current = _recordBuilder.ToString();
                        _state = 1;
                        handled = true;
                        return true;
                    }

                    // At end of file, any leftover text is still yielded as a last record,
                    // including one whose quotes never closed; an empty file yields nothing.
                    if (_recordBuilder.Length > 0)
                    {
                        _current = _recordBuilder.ToString();
                        _state = 2;
                        handled = true;
                        return true;
                    }

                    // On a normal end, releasing here leaves _state at -1, so a later Dispose does
                    // nothing.
                    DisposeReader();
                    DisposeStream();
                    handled = true;
                    return false;
                }
                finally
                {
                    // handled stays false only when an exception escapes, and Dispose then closes
                    // whatever the state says is open.
                    if (!handled)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            private void DisposeStream()
            {
                // Setting the state before disposing means a repeated Dispose will not release the
                // stream again.
                _state = -1;
                if (_stream != null)
                {
                    _stream.Dispose();
                }
            }

            private void DisposeReader()
            {
                // Dropping to -3 leaves only the stream recorded as open, which DisposeStream
                // handles next.
                _state = -3;
                if (_reader != null)
                {
                    _reader.Dispose();
                }
            }

            string IEnumerator<string>.Current
            {
                [DebuggerHidden]
                get
                {
                    return _current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Restarting is not supported; call GetEnumerator again for a new pass.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return _current;
                }
            }

            [DebuggerHidden]
            IEnumerator<string> IEnumerable<string>.GetEnumerator()
            {
                SplittingViewModel.MultiLineRecordIterator enumerator;
                // The object itself is reused only for the first enumeration on its creating
                // thread while in state -2. Other calls get a fresh instance starting at state 0,
                // so separate enumerations never share a file position.
                if (_state == -2 && _initialThreadId == Environment.CurrentManagedThreadId)
                {
                    _state = 0;
                    enumerator = this;
                }
                else
                {
                    enumerator = new SplittingViewModel.MultiLineRecordIterator(0);
                }

                // Each enumeration starts from the values held in pathArgument and tokenArgument
                // at the time GetEnumerator is called.
                enumerator.path = pathArgument;
                enumerator.token = tokenArgument;
                return enumerator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<string>)this).GetEnumerator();
            }
        }

        private sealed partial class MultiLineRecordIterator
        {
            private int _state;

            private string _current;

            private readonly int _initialThreadId;

            public string pathArgument;

            public CancellationToken tokenArgument;

            private FileStream _stream;

            private StreamReader _reader;

            private System.Text.StringBuilder _recordBuilder;

            private bool _insideQuotes;

            private string path;

            private CancellationToken token;

            public MultiLineRecordIterator(int state)
            {
                _state = state;
                _initialThreadId = Environment.CurrentManagedThreadId;
            }

            /// <summary>
            /// Releases resources by state: -3 closes only the stream, while -4, 1 and 2 close the
            /// reader and then the stream, even if closing the reader throws. Other states hold
            /// nothing open.
            /// </summary>
            void IDisposable.Dispose()
            {
                int state = _state;
                if (state == -3)
                {
                    DisposeStream();
                }
                else if (state == -4 || state == 1 || state == 2)
                {
                    try
                    {
                        DisposeReader();
                    }
                    finally
                    {
                        DisposeStream();
                    }
                }
            }
        }

        private static class DynamicCallSites
        {
            /// <summary>
            /// Cached call site for a dynamic call taking an object and a string argument.
            /// </summary>
            public static System.Runtime.CompilerServices.CallSite<Action<System.Runtime.CompilerServices.CallSite, object, string>> StringArgumentCall;

            /// <summary>
            /// Cached call site for a dynamic call taking the object alone.
            /// </summary>
            public static System.Runtime.CompilerServices.CallSite<Action<System.Runtime.CompilerServices.CallSite, object>> NoArgumentCall;
        }

        /// <summary>
        /// Kinds of token in JSON text: brackets, property names, values and separators, with None
        /// for no token.
        /// </summary>
        private enum JsonTokenType
        {
            None,
            OpenObject,
            CloseObject,
            OpenArray,
            CloseArray,
            PropertyName,
            Value,
            Colon,
            Comma
        }
    }
}
