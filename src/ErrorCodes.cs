/*
 * Error codes registered with Furion's friendly-exception system through ErrorCodeType; each
 * item's metadata string is identical to its member name.
 */
using Furion.FriendlyException;

namespace Engine.Application;

[ErrorCodeType]
public enum ErrorCodes
{
    [ErrorCodeItemMetadata("Custom")]
    Custom,
    [ErrorCodeItemMetadata("File_404")]
    File_404,
    [ErrorCodeItemMetadata("ReadMediaInfoError")]
    ReadMediaInfoError,
    [ErrorCodeItemMetadata("TaskCore_AiModel_404")]
    TaskCore_AiModel_404,
    [ErrorCodeItemMetadata("Network_RequestFail")]
    Network_RequestFail
}
