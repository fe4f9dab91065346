/*
 * Mutable outcome shared by installer actions; it starts with the given failure message and no
 * restart request.
 */
namespace QualeTec.Logic
{
    public class InstallerState
    {
        public InstallerState( string failmessage ) {
            this.RequestRestart = false;
            this.FailMessage = failmessage;
        }

        public string FailMessage { get; set; }

        public bool RequestRestart { get; set; }
    }
}
