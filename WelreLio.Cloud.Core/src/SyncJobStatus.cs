namespace WelreLio.Cloud.Core
{
    /// <summary>
    /// The thousands digit gives the outcome (1 active, 2 cancelled, 3 failed, 9 complete) and the
    /// hundreds digit the phase, so ranges can be tested numerically, e.g. 1200–1299 is ingress.
    /// </summary>
    public enum SyncJobStatus
    {
        // 0 = Unknown â€” Should Never Be Seen

        Unknown = 0,

        // 10xx = Active Job â€” Setup 

        Active_Submitted = 1010,

        // 11xx = Active Job â€” Egress Task

        Active_Egress_EgressTaskEnqueued = 1110,
        /// <summary>
        /// The pair 1120/1121 marks start and end of the calendar read; further steps must fit
        /// between 1121 and 1190.
        /// </summary>
        Active_Egress_ReadingFromGoogleCalendar = 1120, 
        Active_Egress_FinishedReadingFromGoogleCalendar = 1121,
        Active_Egress_CreatingDelta = 1130,
        Active_Egress_EgressTaskComplete = 1190,

        // 12xx = Active Job â€” Ingress Task

        Active_Ingress_AwaitingClientDelta = 1210,
        Active_Ingress_IngressTaskEnqueued = 1220,
        /// <summary>
        /// Gaps between codes leave room for new steps without renumbering stored statuses.
        /// </summary>
        Active_Ingress_InitializingNewBrain = 1232,
        Active_Ingress_ProcessingIncoming = 1240,
        Active_Ingress_SavingSyncPointsBlob = 1250,
        Active_Ingress_WritingToGoogleCalendar = 1260,
        Active_Ingress_FinishedWritingToGoogleCalendar = 1261,
        Active_Ingress_IngressTaskComplete = 1290,

        // 13xx = Active Job â€” Finalize Status

        Active_Finalize_AwatingFinalization = 1310,
        Active_Finalize_CommittingSyncPoints = 1314,
        Active_Finalize_SyncPointsCommitted = 1316,
        Active_Finalize_Finalizing = 1320,

        // 21xx = Canceled

        Cancelled_System_UserRequestedNewSync = 2110,
        /// <summary>
        /// 22xx are client-initiated cancellations, distinct from 21xx which the system issues.
        /// </summary>
        Cancelled_Client_UserRequest = 2210,
        Cancelled_Client_ErrorReport = 2250,

        // 31xx = Failed â€” Egress Status

        Failed_Egress_Exception = 3110,
        Failed_Egress_LocalDeltaToBlobStorage = 3120,

        // 32xx = Failed â€” Ingress Status

        Failed_Ingress_Exception = 3210,
        Failed_Ingress_SavingSyncPointsBlob = 3220,

        // 33xx = Failed â€” Transfer Status

        Failed_Transfer_ExtraDataReceived = 3310,
        Failed_Transfer_IncorrectFinalClientSize = 3320,

        // 35xx = Failed â€” SyncPoints Status

        Failed_SyncPoints_Exception = 3510,
        Failed_SyncPoints_MissingBlob = 3520,

        // 38xx = Failed â€” Finalize Status

        Failed_Finalize_Exception = 3810,
        Failed_Finalize_NotReady = 3820,

        // 90xx = Complete â€” Success Status

        Complete_StandardSuccess = 9010,
    }
}
