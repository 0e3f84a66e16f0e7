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
    }
}
