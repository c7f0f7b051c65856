namespace ELVAZO.NetworkClient.Model.Enums
{
    public enum MessageType
    {
        Information,
        Question,
        Warning,
        Error
    }

    public enum MessageButtons
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel
    }

    public enum MessageAnswer
    {
        None,
        OK,
        Cancel,
        Yes,
        No
    }

    public enum DataType
    {
        Text,
        Number,
        Date,
        FileLink,
        /// <summary>
        /// The container draws the images of this column (its cells name files that the controller loads for FileLink): one column kind under two names.
        /// </summary>
        Memo = FileLink
    }

    public enum FieldDisplayMode
    {
        Editable,
        ProtectedField
    }

    /// <summary>
    /// Icon size of the menu tree, stored as a number in the VB6 registry ("IconSize").
    /// </summary>
    public enum MenuDisplayMode
    {
        SmallIcons = 1,
        LargeIcons = 2
    }
}
