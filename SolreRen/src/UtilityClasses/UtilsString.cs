/*
 * Converts text into an integer, long, float or bool, returning the caller's default instead of
 * throwing when the text is null, empty or won't parse.
 */
using System;
using System.Windows.Forms;
using SolreRen.UtilityClasses;

namespace SolreRen.UtilityClasses
{
    public static class UtilsString
    {
        public static Int32 GetIntFromString(string Value, Int32 DefaultValue)
        {
            if (Value == null || Value.Length == 0) return DefaultValue;

            // Only digits pass, so signs, spaces and decimal points such as "-5" or " 5" return
            // the default.
            foreach (char CurrentCharacter in Value) if (!Char.IsDigit(CurrentCharacter)) return DefaultValue;

            Int32 Result;
            // TryParse also catches overflow: "3000000000" exceeds Int32.MaxValue, so the default
            // comes back.
            return Int32.TryParse(Value, out Result) ? Result : DefaultValue;
        }

        public static long GetLongFromString(string Value, Int32 DefaultValue)
        {
            if (Value == null || Value.Length == 0) return DefaultValue;

            foreach (char CurrentCharacter in Value) if (!Char.IsDigit(CurrentCharacter)) return DefaultValue;

            long Result;
            return long.TryParse(Value, out Result) ? Result : DefaultValue;
        }

        public static float GetFloatFromString(string Value, float DefaultValue)
        {
            if (Value == null || Value.Length == 0) return DefaultValue;

            // Parsing follows the current culture's decimal separator, and any parse failure falls
            // through to the default.
            try { return float.Parse(Value); }
            catch { }

            return DefaultValue;
        }

        public static bool GetBoolFromString(string Value, bool DefaultValue)
        {
            if (Value == null || Value.Length == 0) return DefaultValue;

            // Equals is ordinal and case-sensitive, so only "True" or "False" match; "true"
            // returns the default.
            if (Value.Equals(bool.TrueString)) return true;

            if (Value.Equals(bool.FalseString)) return false;

            return DefaultValue;
        }
    }
}
