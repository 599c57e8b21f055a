using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace DeskGrid
{
    static class Util
    {
        public static int Clamp(int v, int min, int max)
        {
            return v < min ? min : (v > max ? max : v);
        }
    }
}

// ============================================================================
//  Shims for newer .NET features this code uses that .NET Framework lacks.
// ============================================================================
#pragma warning disable 436 // these types may also exist in a referenced assembly; ours are used

#if !NET5
namespace System
{
    readonly struct Index
    {
        readonly int mValue;
        public Index(int value, bool fromEnd = false) { mValue = fromEnd ? ~value : value; }
        public static implicit operator Index(int value) { return new Index(value, false); }
        public static Index Start { get { return new Index(0, false); } }
        public static Index End { get { return new Index(0, true); } }
        public static Index FromStart(int v) { return new Index(v, false); }
        public static Index FromEnd(int v) { return new Index(v, true); }
        public bool IsFromEnd { get { return mValue < 0; } }
        public int Value { get { return mValue < 0 ? ~mValue : mValue; } }
        public int GetOffset(int length) { return IsFromEnd ? length - Value : Value; }
    }
    readonly struct Range
    {
        public Index Start { get; } public Index End { get; }
        public Range(Index start, Index end) { Start = start; End = end; }
        public static Range StartAt(Index start) { return new Range(start, Index.End); }
        public static Range EndAt(Index end) { return new Range(Index.Start, end); }
        public static Range All { get { return new Range(Index.Start, Index.End); } }
        public (int Offset, int Length) GetOffsetAndLength(int length)
        {
            int s = Start.GetOffset(length), e = End.GetOffset(length);
            return (s, e - s);
        }
    }
}
#endif

static class StringPolyfills
{
#if !NET5
    public static bool Contains(this string s, string value, StringComparison cmp)
        => s.IndexOf(value, cmp) >= 0;
    public static string Replace(this string s, string oldValue, string newValue, StringComparison cmp)
    {
        if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(oldValue)) return s;
        var sb = new System.Text.StringBuilder(); int i = 0, j;
        while ((j = s.IndexOf(oldValue, i, cmp)) >= 0) { sb.Append(s, i, j - i).Append(newValue); i = j + oldValue.Length; }
        sb.Append(s, i, s.Length - i);
        return sb.ToString();
    }
#endif
}
