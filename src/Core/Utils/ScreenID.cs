namespace Core.Utils
{
    /// <summary>
    /// The screens an observer interest can be tied to.
    /// </summary>
    public enum ScreenID
    {
        START_SCREEN
    }
}
