/*
 * Places custom toolbar buttons either before or after.
 */
namespace Venus.Controls.Toolbar
{
    public enum CustomButtonPosition
    {
        Before,
        After
    }
}
