namespace WELTAREL.PrintPreview.Localization
{
    /// <summary>
    /// Where the code keeps its strings. This library holds no texts: each member returns its own
    /// name, with no exception.
    /// </summary>
    internal static class StringTable
    {
        public static string Φ() { return nameof(Φ); }
        public static string Χ() { return nameof(Χ); }
        public static string Κ() { return nameof(Κ); }
        public static string ReadText26() { return nameof(ReadText26); }
        public static string Α() { return nameof(Α); }
        public static string Β() { return nameof(Β); }
        public static string Γ() { return nameof(Γ); }
        public static string Δ() { return nameof(Δ); }
        public static string Ε() { return nameof(Ε); }
        public static string Ζ() { return nameof(Ζ); }
        public static string Η() { return nameof(Η); }
        public static string Θ() { return nameof(Θ); }
        public static string Ι() { return nameof(Ι); }
        public static string Λ() { return nameof(Λ); }
        public static string Μ() { return nameof(Μ); }
        public static string Ξ() { return nameof(Ξ); }
        public static string Ο() { return nameof(Ο); }
        public static string Π() { return nameof(Π); }
        public static string Ρ() { return nameof(Ρ); }
        public static string Σ() { return nameof(Σ); }
        public static string Τ() { return nameof(Τ); }
        public static string Υ() { return nameof(Υ); }
        public static string ΐ() { return nameof(ΐ); }
        public static string Έ() { return nameof(Έ); }
        public static string Ή() { return nameof(Ή); }
        public static string Ί() { return nameof(Ί); }
        public static string Ό() { return nameof(Ό); }
        public static string Ύ() { return nameof(Ύ); }
        public static string Ώ() { return nameof(Ώ); }
    }

    internal static class LocalizationData
    {
        /// <summary>
        /// The text of a string id. This library holds no texts, so it is the id itself.
        /// </summary>
        public static string Query(string id)
        {
            return id;
        }
    }
}
