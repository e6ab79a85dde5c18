namespace Seltalia.Util.Text
{
    public static class TextUtil30
    {
        private static readonly string[] LINEBREAKS = new string[] {"\r\n", "\r", "\n"};

        /// <summary>
        /// The lines of the text, split at "\r\n", "\r" or "\n".
        /// </summary>
        public static string[] SplitAtLineBreaks(string text)
        {
            return text.Split(LINEBREAKS, System.StringSplitOptions.None);
        }
    }
}
