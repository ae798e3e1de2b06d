/*
 * Declares a reporting sink for file-load failures, with or without a reason, and for formatted
 * messages at plain, warning or error level.
 */
namespace Garvotia.MelraVia.BuildControl
{
    public interface IBuildControlReporter
    {
        void FailedToLoadFile( string fileName );
        void FailedToLoadFile( string fileName, string reason );
        void Report( string format, params object[] args );
        void ReportWarning( string format, params object[] args );
        void ReportError( string format, params object[] args );
    }
}
