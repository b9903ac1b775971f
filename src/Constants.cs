namespace Elvovik.RfsShllDrive
{
    static class Constants
    {
        public const string SpecialFolderName = ".Upload Here";
        public const string RootDriveFolderName = "WebBridge";

        public const string SpecialFolderIconName = @"SpecialFolder.ico";

        /// <summary>
        /// Files with this extension are in-progress transfers and are never uploaded on save.
        /// </summary>
        public const string TFS_TEMP_FILE_EXT = ".fsdownload";
    }


    static class FileActionConstants
    {
        public enum ActionType : ushort
        {
            Open = 0,
            Save = 1
        }
        
        /// <summary>
        /// RunAction sets Cancelled when the connector fails an open or a save, or the user cancels.
        /// </summary>
        public enum ActionState : ushort
        {
            None = 0,
            InProgress = 1,
            Completed = 2,
            Cancelled = 3
        }
    }
}
