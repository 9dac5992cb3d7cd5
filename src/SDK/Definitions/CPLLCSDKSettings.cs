namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// How a paired device is presented: the prompt fields make the configuration items (with the
    /// def fields as defaults), hasActions and hasEvents gate commands and events, and with hasUi
    /// every field is published as the definition the host's UI reads.
    /// </summary>
    public class CPLLCSDKSettings
    {
        public bool isTesting, isDevice, hasUi = true, useSaveState, hasActions = true, hasEvents = true;
        public bool hasMultiState, hasAuto, hasClose, hasOpen, hasClick, hasTileOnly, hasPin;
        public bool promptScreen, promptClick, promptFields, promptPin, promptAuto, promptAutoSeconds;
        public bool promptFeedback, promptTileOnly, promptPolling, promptIcons, promptStop;
        public bool defClick, defFeedback, defHome, defRoom, defTileOnly;
        public string defAuto = string.Empty, ui = string.Empty, coverType = string.Empty, uiTitle = string.Empty;
        public string textClose = string.Empty, textOpen = string.Empty, textStop = string.Empty;
        public string iconClose = string.Empty, iconOpen = string.Empty, iconStop = string.Empty;
        public string uiClose = string.Empty, uiCloseFeedback = string.Empty, uiClosing = string.Empty, uiStop = string.Empty;
        public string uiOpening = string.Empty, uiOpen = string.Empty, uiOpenFeedback = string.Empty;
        public string uiAutoMinutes = string.Empty, uiAutoSeconds = string.Empty;
    }
}
