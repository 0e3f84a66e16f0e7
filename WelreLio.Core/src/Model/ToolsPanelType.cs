namespace WelreLio.Core.Model
{
    public enum ToolsPanelType
    {
        /// <summary>
        /// Zero is None, meaning no tools panel open.
        /// </summary>
        None = 0,
        AiChat = 1,
        ToDoList = 2,
        Report = 3,
        DayNavigator = 4,
        Tutorials = 5,
        /// <summary>Results of the data integrity check, which runs when the panel opens.</summary>
        Integrity = 6,
        /// <summary>The functional folders panel (name spelled as its callers spell it).</summary>
        FinctionalFolders = 7,
    }
}
