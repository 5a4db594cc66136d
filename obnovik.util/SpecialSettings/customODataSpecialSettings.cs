namespace SpecialSettings
{
    public class customODataSpecialSettings
    {
        /// <summary>
        /// Declared as int, so this holds the character code of the backslash, not a string.
        /// </summary>
        public const int S = '\\';              // path separator
        public const string TRC = ".trc";       // model file suffix
        public const string MODELS = "models";  // tag names of a custom OData configuration file
        public const string MODEL = "model";
    }
}
