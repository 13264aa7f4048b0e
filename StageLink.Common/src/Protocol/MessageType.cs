/*
 * Message kinds identified by explicit byte values, with video, input, pairing, timing, file
 * transfer, audio, clipboard, cursor and file pull messages sharing one numbering; changing a
 * value changes what that byte means wherever it is stored or compared.
 */
namespace StageLink.Common.Protocol;

public enum MessageType : byte
{
    VideoFrameH264 = 1,
    VideoFrameJpeg = 2,
    VideoFormatInfo = 3,
    InputMouseMove = 4,
    InputMouseButton = 5,
    InputMouseWheel = 6,
    InputKey = 7,
    SettingsChange = 8,
    PairingHello = 9,
    PairingResult = 10,
    PairingCodeSubmit = 11,
    VideoAuth = 12,
    FrameTimestamp = 13,
    Ping = 14,
    Pong = 15,
    CursorShape = 16,
    FileTransferAuth = 17,
    FileTransferOffer = 18,
    FileTransferResult = 19,
    AudioAuth = 20,
    AudioFormatInfo = 21,
    AudioFrame = 22,
    ClipboardTextSync = 23,
    /// <summary>
    /// Values 24 through 27 are unassigned, so those bytes match no named member.
    /// </summary>
    FilePickerCustomActive = 28,
    FilePickerCustomInactive = 29,
    FileSelectionDragBegin = 30,
    FileSelectionDragEnd = 31,
    FileSelectionDragReject = 32,
    CursorPosition = 33,
    InputText = 34,
    FilePullListRequest = 35,
    FilePullListResponse = 36,
    FilePullRequest = 37,
    FilePullStatus = 38
}
