namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Used to indicate rules for ref safety analysis
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    sealed class RefSafetyRulesAttribute : System.Attribute
    {
        /// <summary>
        /// Read by the compiler to choose which ref safety rules apply to the module.
        /// </summary>
        public readonly int Version;

        /// <summary>
        /// Initialize the attribute to indicate rules for ref safety analysis
        /// </summary>
        /// <param name="version">The version of the ref safety analysis to use</param>
        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
