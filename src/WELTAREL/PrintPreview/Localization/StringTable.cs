namespace WELTAREL.PrintPreview.Localization
{
    /// <summary>
    /// Where the code keeps its strings. This library holds no texts: but for the pipe paths
    /// that Windows names, each member returns its own name.
    /// </summary>
    internal static class StringTable
    {
        /// <summary>
        /// The path of a pipe on this machine; {0} is the pipe's name.
        /// </summary>
        public static string Φ() { return @"\\.\pipe\{0}"; }

        /// <summary>
        /// The path of a pipe on a server; {0} is the server's name, {1} the pipe's.
        /// </summary>
        public static string Χ() { return @"\\{0}\pipe\{1}"; }

        /// <summary>
        /// The separator before the pipe's own name in its path.
        /// </summary>
        public static string Κ() { return @"\"; }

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
