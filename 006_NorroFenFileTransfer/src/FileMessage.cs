namespace NorroFen.FileTransfer;

/// <summary>
/// Base of the file-browse and transfer messages exchanged between viewer and agent.
/// </summary>
public abstract record FileMessage
{
}
