/*
 * Lists the Application values whose int codes form the first half of subscription keys, so EE
 * becomes "2|" followed by the operation code.
 */
namespace Symenex.Service.Coordinator
{
    using System;
    using System.ServiceModel;

    #region ApplicationFlags
    [Serializable]
    //For switch / case statements GlobalTasks jobs
    [FlagsAttribute]
    public enum Application
    {
        None = 0,
        All = 1,
        EE = 2,
        Tools = 3,
        Compare = 4,
        Metadata = 5,
        IQ = 6,
        A01 = 7,
        A02 = 8,
        A03 = 9,
        A04 = 10,
        A05 = 11
    }
    #endregion ApplicationFlags
}
