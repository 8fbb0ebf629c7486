// Stand-in for PelmeZaAUTInterop, the interop assembly of the UFT host that loads this add-in.
// UFT itself cannot be had here: this holds only the members WebControlLib calls, and the host
// (examples/UftHost, or a test) implements them.
namespace PelmeZaAUTInterop
{
    /// <summary>
    /// The UFT host, as the add-in sees it
    /// </summary>
    public interface IAut
    {
        /// <summary>
        /// Records a step: a method called on a test object with its arguments
        /// </summary>
        void CalledFromScript(object testObject, string method, object[] args);

        /// <summary>
        /// Records an arbitrary line of script
        /// </summary>
        void RecordLine(string line);

        /// <summary>
        /// True while UFT records
        /// </summary>
        bool IsRecording();
    }
}
