namespace Mind
{
    /// <summary>Text helpers.</summary>
    public static class Cadenas
    {
        /// <summary>The first <paramref name="max"/> characters of the text, or all of it when shorter.</summary>
        public static string Truncate(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= max)
                return value;
            return value.Substring(0, max);
        }
    }
}
