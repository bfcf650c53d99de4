namespace DalvaTor.Managers
{
    /// <summary>
    /// The icon of a notification balloon.
    /// </summary>
    public enum NotificationType
    {
        Information,
        Error
    }
}
