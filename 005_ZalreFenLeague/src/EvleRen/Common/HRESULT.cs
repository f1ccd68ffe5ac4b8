/*
 * Declares two delegates: one taking a text line, one taking nothing.
 */
using System;

namespace EvleRen.Common
{
    public delegate void DelegateOutPutLine(String line);

    public delegate void DelegateAction();
}
