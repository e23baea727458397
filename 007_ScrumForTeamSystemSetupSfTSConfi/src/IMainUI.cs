using System;

namespace ScrumForTeamSystem.Setup.SfTSConfigatorUI
{
    /// <summary>
    /// The window that AsyncHelper locks while work runs and reports errors to.
    /// </summary>
    internal interface IMainUI
    {
        void EnableUIInteration(bool enable);

        void SetStatus(Exception exception);
    }
}
