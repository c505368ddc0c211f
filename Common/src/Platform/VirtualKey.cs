/*
 * Platform-neutral key identifiers numbered 0 to 27 with None first; the numbers are sequential
 * and differ from the System.Windows.Forms.Keys codes for the same names, for example W is 1 here
 * and 87 there.
 */
namespace Common.Platform
{
    public enum VirtualKey
    {
        None = 0,
        W = 1,
        A = 2,
        S = 3,
        D = 4,
        Space = 5,
        Escape = 6,
        Return = 7,
        Tab = 8,
        Up = 9,
        Down = 10,
        Left = 11,
        Right = 12,
        I = 13,
        J = 14,
        K = 15,
        L = 16,
        M = 17,
        T = 18,
        F = 19,
        G = 20,
        H = 21,
        NumPad0 = 22,
        F1 = 23,
        F2 = 24,
        F3 = 25,
        F4 = 26,
        F5 = 27,
    }
}
