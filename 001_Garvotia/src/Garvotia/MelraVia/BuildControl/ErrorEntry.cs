/*
 * String constants label an error entry with the stage it arose in and with whether it is a
 * warning or an error.
 */
namespace Garvotia.MelraVia.BuildControl
{
    public static class ErrorEntryStage
    {
        public const string Unknown = "";
        public const string Build = "Build";
        public const string Install = "Install";
        public const string UnitTest = "Unit test";
    }

    public static class ErrorEntryKind
    {
        public const string Warning = "Warning";
        public const string Error = "Error";
    }
}
