/*
 * Holds licence deployment, edition, source and status enums, plus status and type enums for
 * project documents. Each is numbered from zero in declared order. So Trial is the default for
 * both LicenceEdition and LicenceStatus, and SeededTrial is the default for LicenceSource.
 */
namespace FacadePM.Domain.Enums;

public enum LicenceDeploymentType
{
    LocalSingleUser,
    OfficeServer,
    SaasCloud
}

public enum LicenceEdition
{
    Trial,
    SchedulerBasic,
    SchedulerPlus,
    CommercialControls,
    QualityDocuments,
    Professional,
    EnterpriseServer
}

public enum LicenceSource
{
    SeededTrial,
    ManualLocalActivation,
    OfflineFileFuture,
    OnlineActivationFuture
}

public enum LicenceStatus
{
    Trial,
    Active,
    Expired,
    Suspended,
    Invalid
}

public enum ProjectDocumentStatus
{
    Draft,
    Submitted,
    UnderReview,
    Approved,
    ApprovedWithComments,
    Rejected,
    ReviseAndResubmit,
    Closed,
    Superseded,
    Received
}

public enum ProjectDocumentType
{
    Drawing,
    ShopDrawing,
    Rfi,
    Submittal,
    Transmittal,
    MethodStatement,
    InspectionRecord,
    Certificate,
    General
}
