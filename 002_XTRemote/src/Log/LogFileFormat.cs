namespace XTRemote.Log
{
    /// <summary>
    /// Represents an enumeration of all possible file formats for logging.
    /// </summary>
    public enum LogfileFormat
    {
        /// <summary>
        /// A binary file is to use.
        /// </summary>
        Binary = 0,

        /// <summary>
        /// A text file is be used.
        /// </summary>
        Text = 1,

        /// <summary>
        /// A XML file (not yet available) is to use.
        /// </summary>
        Xml = 2,
    }
}
