/*
 * Two-bit flags: 1 marks Tie, 2 marks Lock, 3 is both.
 */
using System;

namespace Communication.Model
{
    [Flags]
    public enum EmPCSessionMode
    {
        UnLockAndUnTie = 0,
        UnLockAndTie = 1,
        LockAndUnTie = 2,
        LockAndTie=3,
        Hided = UnLockAndTie,
        Locked = LockAndUnTie
    }
}
