/*
 * Lists the three kinds of dialog the app can show.
 */
namespace StageLink.Windows.App;

public enum StageLinkDialogKind
{
    Info,
    Warning,
    Error
}
