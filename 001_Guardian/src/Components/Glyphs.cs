/*
 * Holds each chrome icon as a one-character string whose codepoint lies in the Unicode Private Use
 * Area, so it only shows as intended in a font that carries these glyphs; in other fonts it shows
 * as a blank or a box. Being const, each value is copied into the code that uses it, so changing
 * one needs those callers rebuilt.
 */
namespace Guardian.Components
{
    /// <summary>
    /// Segoe MDL2 codepoints for the chrome icons.
    /// </summary>
    public static class Glyphs
    {
        public const string Menu = "\uE700";
        public const string Home = "\uE80F";
        public const string Shield = "\uEA18";
        public const string Download = "\uE896";
        public const string Bug = "\uEBE8";
        public const string List = "\uE8FD";
        public const string Laptop = "\uE7F8";
        public const string Pc = "\uE977";
        public const string Network = "\uE968";
        /// <summary>
        /// Globe and World are different codepoints; pick by name, not by meaning.
        /// </summary>
        public const string Globe = "\uE774";
        public const string Lock = "\uE72E";
        public const string Education = "\uE7BE";
        public const string News = "\uE7C3";
        public const string Tools = "\uE90F";
        public const string Info = "\uE946";
        public const string Settings = "\uE713";
        /// <summary>
        /// Minimize, Maximize, Restore and Close suit the window's caption buttons; Maximize and
        /// Restore are two glyphs, so a size button must choose one by window state.
        /// </summary>
        public const string Minimize = "\uE921";
        public const string Maximize = "\uE922";
        public const string Restore = "\uE923";
        public const string Close = "\uE8BB";
        public const string Refresh = "\uE72C";
        public const string Warning = "\uE7BA";
        public const string Error = "\uE783";
        public const string CheckMark = "\uE73E";
        public const string Completed = "\uE930";
        public const string Cancel = "\uE711";
        /// <summary>
        /// ChevronDown and ChevronRight are a pair for expanded and collapsed states.
        /// </summary>
        public const string ChevronDown = "\uE70D";
        public const string ChevronRight = "\uE76C";
        public const string Copy = "\uE8C8";
        public const string Search = "\uE721";
        public const string Folder = "\uE8B7";
        public const string OpenInNew = "\uE8A7";
        public const string Document = "\uE8A5";
        public const string History = "\uE81C";
        public const string Clock = "\uE823";
        public const string Phone = "\uE717";
        public const string Mail = "\uE715";
        public const string World = "\uE909";
        /// <summary>
        /// Ringer and RingerSilent are a pair, one for each state of a mute toggle.
        /// </summary>
        public const string Ringer = "\uEA8F";
        public const string RingerSilent = "\uE7ED";
    }
}
