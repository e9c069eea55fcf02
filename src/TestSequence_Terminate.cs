/*
 * Shuts down the DDComm API with one DDCommTerminate call and logs either a success message or the
 * failing result code; it opens no bus or node handles.
 */
using System;

using DD.Comm;


namespace DDCommTestApp
{
    /// <summary>
    /// Test sequence that terminates the DDComm API.
    /// </summary>
    class TestSequence_Terminate : TestSequence
    {
        public override string TestName { get { return "TestSequence_Terminate"; } }

        protected override void TestProcedure(Object state)
        {
            uint r = DD.Comm.API.DDCommTerminate();
            if (r == Result.NOTIF_CALLER_OK)
                NotifyMessage("DDCommTerminate succeeded");
            else
                NotifyError("DDCommTerminate failed", r);
        }
    }
}
