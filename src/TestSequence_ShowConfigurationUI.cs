using System;

using DD.Comm;
using UIFlags = DD.Comm.API.UIFlags;
using UIResult = DD.Comm.API.UIResult;


namespace DDCommTestApp
{
    /// <summary>
    /// Test sequence that shows the DDComm configuration UI.
    /// </summary>
    class TestSequence_ShowConfigurationUI : TestSequence
    {
        private UIFlags m_uiFlags;
        private UIResult m_uiResult;
        /// <summary>
        /// Owner window for the modal dialog; zero means no owner.
        /// </summary>
        private IntPtr m_hwndParent = IntPtr.Zero; // handle of the parent window for the dropped-down child window modal window

        public TestSequence_ShowConfigurationUI(IntPtr hwndParent, UIFlags uiFlags)
        {
            m_hwndParent = hwndParent;
            m_uiFlags = uiFlags;
        }

        public override string TestName { get { return "TestSequence_ShowConfigurationUI"; } }

        /// <summary>
        /// Shows the library's configuration dialog and reports the user's choice.
        /// </summary>
        protected override void TestProcedure(Object context)
        {
            // The user result is valid only when the call succeeds, so it is printed only then.
            uint r = API.DDCommShowConfigurationUI(m_hwndParent, m_uiFlags, out m_uiResult);
            if (r == Result.NOTIF_CALLER_OK)
                NotifyMessage(String.Format("DDCommShowConfigurationUI succeeded. User return code = {0}", m_uiResult));
            else
                NotifyError("DDCommShowConfigurationUI failed", r);
        }
    }
}
