/*
 * Declares the callbacks through which transformer events reach the module: located diagnostics,
 * messages, entity resolution, and the boundaries of documents, DTDs and entities.
 */
namespace FMXSLT
{
    /// <summary>
    /// The events that the Java transformer reports back to the module.
    /// </summary>
    public interface IFMXSLTJavaHandler
    {
        void FatalError(string message, string publicId, string systemId, int lineNumber, int columnNumber);

        void Warning(string message, string publicId, string systemId, int lineNumber, int columnNumber);

        void Error(string message, string publicId, string systemId, int lineNumber, int columnNumber);

        void Message(string message);

        /// <summary>
        /// Returns the location that is written back to the Java side; the managed layer calls only
        /// this four-argument overload.
        /// </summary>
        string ResolveEntity(string name, string publicId, string baseURI, string systemId);

        string ResolveEntity(string publicId, string systemId);

        void StartEntity(string name);

        void EndEntity(string name);

        void StartDTD(string name, string publicId, string systemId);

        void EndDTD();

        void StartDocument(string filePath);

        void EndDocument();
    }
}
