/*
 * Names the fixed choices shared across the program. These are message box button sets, results,
 * icons and styles, the local states of a pack, and the commands exchanged over the pipe with the
 * host.
 */
namespace CloudPackManager.Enums
{
    /// <summary>
    /// ButtonEnum picks the set of buttons a standard box shows. ButtonResult holds one value for
    /// each button that any of these sets contains, plus None.
    /// </summary>
    public enum ButtonEnum { Ok, YesNo, OkCancel, OkAbort, YesNoCancel, YesNoAbort }

    public enum ButtonResult { Ok, Yes, No, Abort, Cancel, None }

    /// <summary>
    /// AbstractMsBoxViewModel lowercases each name other than None to choose its picture file. For
    /// example, Warning loads warning.png, so renaming a value changes which asset is loaded.
    /// </summary>
    public enum Icon { None, Error, Info, Question, Warning }

    public enum Style { None, DarkMode }

    /// <summary>What Assistant.IsMissing finds in a pack's local folder.</summary>
    public enum DownloadMissingState { None, Normal, LocationMissing, FileSmallMissing, FileMiddleMissing, FileManyMissing }

    /// <summary>The local state of a pack in the Manager list.</summary>
    public enum CPItemStatus { Normal, LocationMissing, FilesMissing }

    /// <summary>The commands on the pipe between this program and the host (BH).</summary>
    public enum BH_LM_COMMAND
    {
        /// <summary>
        /// Members take ordinals from zero in declaration order. Inserting or reordering a member
        /// shifts every later number wherever the numeric value is used.
        /// </summary>
        CLOSED,
        INIT_COMPLETED,
        CHANGED_LOCAL_PATH,
        REQUEST_PING,
        RESPONSE_PONG,
        REQUEST_ADDTODB,
        REQUEST_ADDTODBFROMDOWNLOADED,
        REQUEST_CREATENEWDATABASE,
        REQUEST_EXISTCPINBHDB,
        REQUEST_GOTO_STORE,
        REQUEST_HIDDEN,
        REQUEST_VISIBLE,
        REQUEST_KILL,
        REQUEST_ISDOWNLOADING,
        REQUEST_LOCALIZE,
        REQUEST_LOCALIZE_STOP,
        REQUEST_NOWPAUSE,
        REQUEST_NOWRESUME,
        REQUEST_NOWSTOPPING,
        REQUEST_PREVIEW,
        REQUEST_RELEASE,
        REQUEST_RELEASE_MISSING_OK,
        REQUEST_SIGNIN,
        REQUEST_VIEWINBH,
        RESPONSE_ADDEDDBINBH,
        RESPONSE_DIFFVERSION,
        RESPONSE_EXISTCPINBHDB,
        RESPONSE_ISDOWNLOADING_0,
        RESPONSE_ISDOWNLOADING_NO,
        RESPONSE_ISDOWNLOADING_YES,
        RESPONSE_ISKEEPME,
        RESPONSE_ISMAINTANCEEXPIRED,
        RESPONSE_LOCALIZE,
        RESPONSE_LOCALIZE_PROGRESS,
        RESPONSE_LOCALIZE_STOP,
        RESPONSE_MASTERDB_DOWNLOADED,
        RESPONSE_NOSIGNIN,
        RESPONSE_NOWPLAYING,
        RESPONSE_NOWSTOPPING,
        RESPONSE_RELEASE,
        RESPONSE_RELEASE_MISSING,
        RESPONSE_REMOVEDDBINBH,
        RESPONSE_SIGNEDIN,
        RESPONSE_SIGNEDOUT,
        RESPONSE_VIEWINBH,
    }
}
