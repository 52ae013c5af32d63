namespace ELVAZO.NetworkClient.Helpers
{
    public static class StringExtensions
    {
        /// <summary>
        /// Füllt rechts mit Leerzeichen auf oder schneidet ab, so dass die Zeichenfolge genau length Zeichen lang ist.
        /// </summary>
        public static string PadExactRight(this string value, int length)
        {
            if (value.Length > length)
            {
                return value.Substring(0, length);
            }

            return value.PadRight(length);
        }
    }
}
