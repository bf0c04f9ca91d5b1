using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PstSplit.ViewModels
{
    public partial class SplittingViewModel : Core.ViewModelBase
    {
        private sealed partial class bx : IEnumerable<string>, IEnumerable, IEnumerator<string>, IEnumerator, IDisposable
        {
            bool IEnumerator.MoveNext()
            {
                bool handled = false;
                try
                {
                    switch (om)
                    {
                        case 0:
                            om = -1;
                            ot = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            om = -3;
                            ou = new StreamReader(ot, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                            om = -4;
                            ov = new System.Text.StringBuilder();
                            ow = false;
                            break;
                        case 1:
                            om = -4;
                            ov.Clear();
                            break;
                        case 2:
                            om = -4;
                            oy();
                            ox();
                            handled = true;
                            return false;
                        default:
                            handled = true;
                            return false;
                    }

                    while (!ou.EndOfStream)
                    {
                        token.ThrowIfCancellationRequested();
                        string line = ou.ReadLine();
                        if (line == null)
                        {
                            continue;
                        }

                        if (ov.Length > 0)
                        {
                            ov.AppendLine();
                        }

                        ov.Append(line);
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
                                    ow = !ow;
                                }
                            }
                        }

                        if (ow)
                        {
                            continue;
                        }

                        oo = ov.ToString();
                        om = 1;
                        handled = true;
                        return true;
                    }

                    if (ov.Length > 0)
                    {
                        oo = ov.ToString();
                        om = 2;
                        handled = true;
                        return true;
                    }

                    oy();
                    ox();
                    handled = true;
                    return false;
                }
                finally
                {
                    if (!handled)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            private void ox()
            {
                om = -1;
                if (ot != null)
                {
                    ot.Dispose();
                }
            }

            private void oy()
            {
                om = -3;
                if (ou != null)
                {
                    ou.Dispose();
                }
            }

            string IEnumerator<string>.Current
            {
                [DebuggerHidden]
                get
                {
                    return oo;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return oo;
                }
            }

            [DebuggerHidden]
            IEnumerator<string> IEnumerable<string>.GetEnumerator()
            {
                SplittingViewModel.bx enumerator;
                if (om == -2 && op == Environment.CurrentManagedThreadId)
                {
                    om = 0;
                    enumerator = this;
                }
                else
                {
                    enumerator = new SplittingViewModel.bx(0);
                }

                enumerator.path = oq;
                enumerator.token = os;
                return enumerator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<string>)this).GetEnumerator();
            }
        }

        private sealed partial class bx
        {
            private int om;

            private string oo;

            private readonly int op;

            public string oq;

            public CancellationToken os;

            private FileStream ot;

            private StreamReader ou;

            private System.Text.StringBuilder ov;

            private bool ow;

            private string path;

            private CancellationToken token;

            public bx(int state)
            {
                om = state;
                op = Environment.CurrentManagedThreadId;
            }

            void IDisposable.Dispose()
            {
                int state = om;
                if (state == -3)
                {
                    ox();
                }
                else if (state == -4 || state == 1 || state == 2)
                {
                    try
                    {
                        oy();
                    }
                    finally
                    {
                        ox();
                    }
                }
            }
        }

        private static class bt
        {
            public static System.Runtime.CompilerServices.CallSite<Action<System.Runtime.CompilerServices.CallSite, object, string>> my;

            public static System.Runtime.CompilerServices.CallSite<Action<System.Runtime.CompilerServices.CallSite, object>> mz;
        }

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
